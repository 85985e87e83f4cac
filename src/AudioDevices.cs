/*
 * Lists every active render and capture endpoint as an AudioSource, marking render endpoints as
 * loopback sources, and also reports the default multimedia output's ID, or null when there is
 * none.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace AudioScreen;

sealed record AudioSource(string Id, string Name, bool IsLoopback)
{
	/// <summary>
	/// Used as the display text, with a prefix telling loopback from input devices.
	/// </summary>
	public override string ToString() => (IsLoopback ? "Компьютер  ·  " : "Микрофон / камера  ·  ") + Name;
}

static class AudioDevices
{
	public static (List<AudioSource> Sources, string? DefaultOutputId) Enumerate()
	{
		using MMDeviceEnumerator enumerator = new();
		string? defaultOutputId = null;
		try
		{
			using MMDevice device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
			defaultOutputId = device.ID;
		}
		catch (COMException)
		{
			// No default output device; the other audio sources remain selectable.
		}
		List<AudioSource> sources = [];
		// Render endpoints come first, then capture endpoints.
		foreach (DataFlow flow in new[] { DataFlow.Render, DataFlow.Capture })
			foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
				using (device)
					sources.Add(new(device.ID, device.FriendlyName, flow == DataFlow.Render));
		return (sources, defaultOutputId);
	}
}
