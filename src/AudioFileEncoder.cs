/*
 * Encodes a wave provider to a file as MP3, FLAC or WAV, reading until the provider returns 0
 * bytes. MP3 and FLAC go through Media Foundation, and WAV goes through NAudio's WaveFileWriter,
 * with a size cap.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace AudioScreen;

static class AudioFileEncoder
{
	/// <summary>
	/// Keeps the data chunk below the 32-bit RIFF size field, leaving 4096 bytes of headroom.
	/// </summary>
	public const long MaxWavDataBytes = uint.MaxValue - 4096L;
	public const string WavLimitMessage = "Достигнут предел WAV около 4 ГБ. Для более длинного файла выберите FLAC или MP3.";

	/// <summary>
	/// With onWavLimit, WAV writing stops at the cap and calls it; without it, an IOException is
	/// thrown instead.
	/// </summary>
	public static void Write(IWaveProvider input, string path, string format, int bitrate, Action? onWavLimit = null)
	{
		switch (format)
		{
			case "MP3":
				MediaFoundationEncoder.EncodeToMp3(input, path, bitrate);
				break;
			case "FLAC":
				WriteFlac(input, path);
				break;
			case "WAV":
				WriteWav(input, path, onWavLimit);
				break;
			default:
				throw new ArgumentException("Неподдерживаемый формат сохранения.", nameof(format));
		}
	}

	static void WriteWav(IWaveProvider input, string path, Action? onLimit)
	{
		using WaveFileWriter writer = new(path, input.WaveFormat);
		// About a tenth of a second per read, e.g. 48 kHz stereo 24-bit gives 288000 / 10 = 28800
		// bytes.
		byte[] buffer = new byte[input.WaveFormat.AverageBytesPerSecond / 10];
		for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;)
			if (writer.Length + read > MaxWavDataBytes)
			{
				if (onLimit is null) throw new IOException(WavLimitMessage);
				onLimit();
				return;
			}
			else writer.Write(buffer, 0, read);
	}

	static void WriteFlac(IWaveProvider input, string path)
	{
		MediaType[] types = MediaFoundationEncoder.GetOutputMediaTypes(AudioSubtypes.MFAudioFormat_FLAC);
		MediaType? type = null;
		try
		{
			// Only an exact match on rate, channels and bit depth is accepted; no conversion is
			// attempted.
			type = types.FirstOrDefault(t => t.SampleRate == input.WaveFormat.SampleRate && t.ChannelCount == input.WaveFormat.Channels
				&& t.BitsPerSample == input.WaveFormat.BitsPerSample);
			if (type is null) throw new InvalidOperationException($"Кодек FLAC Windows не поддерживает {input.WaveFormat.BitsPerSample} бит / {input.WaveFormat.SampleRate} Гц. Выберите WAV.");
			using MediaFoundationEncoder encoder = new(type);
			encoder.Encode(path, input);
		}
		finally
		{
			// Every candidate except the chosen one is released, also on failure; when nothing
			// matched, type is null and all of them are released.
			foreach (MediaType candidate in types)
				if (candidate != type) Marshal.ReleaseComObject(candidate.MediaFoundationObject);
		}
	}
}
