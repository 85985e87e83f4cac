/*
 * Records one or more WASAPI endpoints into a single file. Each source's bytes go into a buffer
 * and are converted to 48 kHz stereo float. The sources are then mixed, scaled and clipped, turned
 * into 16-bit samples for MP3 or 24-bit otherwise, and paced against a stopwatch before a
 * long-running task encodes them into a pending file that is renamed on success. StartAsync builds
 * the recorder on the thread pool and waits for the encoder's first read. Stop, pause and source
 * failures all go through stopLock.
 */
using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Utils;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioScreen;

/// <summary>
/// Error can accompany a SavedPath when a source failed mid-recording; RecoveryPath is set only
/// when encoding failed and the pending file exists.
/// </summary>
sealed record RecordingResult(string? SavedPath, string? Error, string? RecoveryPath);

sealed class AudioRecorder
{
	public Task<RecordingResult> Completion { get; }
	public TimeSpan Elapsed => clock.Elapsed;
	public float Peak => Volatile.Read(ref peak);
	public bool IsPaused => Volatile.Read(ref paused);

	public static async Task<AudioRecorder> StartAsync(IReadOnlyList<AudioSource> sources, string folder, int bitrate, string format = "MP3")
	{
		AudioRecorder recorder = await Task.Run(() => new AudioRecorder(sources, folder, bitrate, format));
		try
		{
			// ready completes on the encoder's first Read, or faults if Encode throws first; on
			// timeout or fault the recorder is stopped and awaited so devices are released before
			// rethrowing.
			await recorder.ready.Task.WaitAsync(TimeSpan.FromSeconds(15));
			return recorder;
		}
		catch
		{
			recorder.Stop();
			await recorder.Completion;
			throw;
		}
	}

	readonly string outputPath, pendingPath; readonly int bitrate; readonly string format;
	readonly List<WasapiCapture> captures = [];
	readonly List<MMDevice> devices = [];
	readonly List<WasapiOut> silentOutputs = [];
	readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
	readonly Stopwatch clock = new();
	/// <summary>
	/// clock is the elapsed time shown to the user and halts while paused; timeline keeps running
	/// and positions frames for ClockedProvider.
	/// </summary>
	readonly Stopwatch timeline = new();
	readonly object stopLock = new();
	ClockedProvider? input;
	Exception? captureError;
	bool stopping, paused; float peak;

	AudioRecorder(IReadOnlyList<AudioSource> sources, string folder, int bitrate, string format)
	{
		if (sources.Count == 0) throw new InvalidOperationException("Выберите хотя бы один источник звука.");
		if (format is not ("MP3" or "FLAC" or "WAV")) throw new ArgumentException("Неподдерживаемый формат записи.", nameof(format));
		Directory.CreateDirectory(folder);
		string extension = format switch
		{
			"FLAC" => ".flac",
			"WAV" => ".wav",
			_ => ".mp3"
		};
		// The "Запись yyyy-MM-dd HH-mm-ss-" prefix is 27 characters, so [..34] keeps the first 7
		// hex digits of the GUID to keep names unique within one second.
		outputPath = Path.Combine(folder, $"Запись {DateTime.Now:yyyy-MM-dd HH-mm-ss}-{Guid.NewGuid():N}"[..34] + extension);
		pendingPath = Path.Combine(folder, Path.GetFileNameWithoutExtension(outputPath) + ".незавершено" + extension);
		// Stored multiplied by 1000, e.g. 192 becomes 192000.
		this.bitrate = bitrate * 1000;
		this.format = format;
		try
		{
			using MMDeviceEnumerator enumerator = new();
			MixingSampleProvider mixer = new(WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2)) { ReadFully = true };
			foreach (AudioSource source in sources)
			{
				MMDevice device = enumerator.GetDevice(source.Id); devices.Add(device);
				WasapiCapture capture = source.IsLoopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
				captures.Add(capture);
				// ReadFully returns silence when a buffer runs dry; with discarding off, more than
				// 5 s backlog makes AddSamples throw, which Fail turns into a stop.
				BufferedWaveProvider buffer = new(capture.WaveFormat) { BufferDuration = TimeSpan.FromSeconds(5), ReadFully = true, DiscardOnBufferOverflow = false };
				capture.DataAvailable += (_, e) =>
				{
					try { buffer.AddSamples(e.Buffer, 0, e.BytesRecorded); }
					catch (Exception error) { Fail(new IOException("Не удалось обработать звук: " + source.Name, error)); }
				};
				// A stop during stopping is expected, and any other stop counts as a source
				// failure.
				capture.RecordingStopped += (_, e) =>
				{ lock (stopLock) if (!stopping) Fail(e.Exception ?? new IOException("Источник звука отключился: " + source.Name)); };
				ISampleProvider sample = buffer.ToSampleProvider();
				if (sample.WaveFormat.Channels == 1) sample = new MonoToStereoSampleProvider(sample);
				else if (sample.WaveFormat.Channels > 2) sample = new StereoDownmix(sample);
				if (sample.WaveFormat.SampleRate != 48_000) sample = new WdlResamplingSampleProvider(sample, 48_000);
				mixer.AddMixerInput(sample);
				if (source.IsLoopback)
				{
					// Playing silence keeps the render endpoint active so loopback capture keeps
					// delivering data.
					WasapiOut silentOutput = new(device, AudioClientShareMode.Shared, false, 50);
					silentOutputs.Add(silentOutput);
					silentOutput.Init(new SilenceProvider(WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2)));
				}
			}
			// Gain is 1/√n, e.g. 4 sources give 0.5 and one source gives 1.
			LimitedMix limited = new(mixer, 1 / MathF.Sqrt(sources.Count), value => Volatile.Write(ref peak, value));
			IWaveProvider output = format is "MP3" ? new SampleToWaveProvider16(limited) : new SampleToWaveProvider24(limited);
			input = new(output, timeline, () => ready.TrySetResult());
			foreach (WasapiOut silentOutput in silentOutputs) silentOutput.Play();
			foreach (WasapiCapture capture in captures) capture.StartRecording();
			// A failure raised during StartRecording aborts here; starting the clocks under the
			// lock keeps Stop from interleaving.
			lock (stopLock)
			{
				if (captureError is not null) throw new IOException("Источник звука отключился во время запуска.", captureError);
				clock.Start(); timeline.Start();
			}
			Completion = Task.Factory.StartNew(Encode, CancellationToken.None,
				TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}
		catch
		{
			// Marks stopping so the RecordingStopped handlers do not report the teardown as a
			// failure.
			stopping = true;
			ReleaseDevices();
			input?.Dispose();
			throw;
		}
	}

	public void Stop()
	{
		lock (stopLock)
		{
			if (stopping) return;
			stopping = true;
			clock.Stop();
			timeline.Stop();
			// Fixes the final frame from the timeline so the encoder finishes there.
			input?.Stop();
		}
	}

	public void TogglePause()
	{
		lock (stopLock)
		{
			if (stopping) return;
			paused = !paused;
			// The pause toggle is queued at the current timeline frame, not applied immediately.
			input!.SetPaused(paused);
			if (paused) clock.Stop(); else clock.Start();
		}
	}

	void Fail(Exception error)
	{
		// Only the first error is kept.
		Interlocked.CompareExchange(ref captureError, error, null);
		Stop();
	}

	RecordingResult Encode()
	{
		try
		{
			// At the WAV cap the callback stops recording, and the capped file is still renamed
			// and returned with the error.
			AudioFileEncoder.Write(input!, pendingPath, format, bitrate, () =>
				Fail(new IOException("Запись WAV остановлена: " + AudioFileEncoder.WavLimitMessage)));
			File.Move(pendingPath, outputPath);
			return new RecordingResult(outputPath, captureError?.GetBaseException().Message, null);
		}
		catch (Exception error)
		{
			ready.TrySetException(error);
			return new RecordingResult(null, error.GetBaseException().Message, File.Exists(pendingPath) ? pendingPath : null);
		}
		finally
		{
			// Stop is idempotent, so calling it again after a normal stop is harmless.
			Stop(); ReleaseDevices(); input?.Dispose();
		}
	}

	void ReleaseDevices()
	{
		foreach (WasapiCapture capture in captures)
		{
			try { capture.StopRecording(); capture.Dispose(); }
			catch (Exception error) { Interlocked.CompareExchange(ref captureError, error, null); }
		}
		foreach (WasapiOut silentOutput in silentOutputs)
		{
			try { silentOutput.Stop(); silentOutput.Dispose(); }
			catch (Exception error) { Interlocked.CompareExchange(ref captureError, error, null); }
		}
		foreach (MMDevice device in devices) device.Dispose();
	}

	/// <summary>
	/// Paces reads so the encoder stays 150 ms behind the timeline, applies queued pauses by
	/// reading and discarding frames, and after Stop ends the stream at the final frame.
	/// </summary>
	sealed class ClockedProvider(IWaveProvider source, Stopwatch clock, Action onReady) : IWaveProvider, IDisposable
	{
		readonly ManualResetEvent stopped = new(false); readonly object gate = new(); long frames, emittedFrames, finalFrames = -1; bool paused;
		readonly Queue<(long AtFrame, bool Paused)> changes = [];
		public WaveFormat WaveFormat => source.WaveFormat;
		public void SetPaused(bool value)
		{
			// Frame position from the timeline, e.g. 2.5 s at 48000 Hz gives 120000.
			lock (gate) changes.Enqueue(((long)(clock.Elapsed.TotalSeconds * WaveFormat.SampleRate), value));
		}
		public void Stop() { lock (gate) finalFrames = (long)(clock.Elapsed.TotalSeconds * WaveFormat.SampleRate); stopped.Set(); }
		public int Read(byte[] buffer, int offset, int count)
		{
			onReady();
			// At most 960 frames per read, which is 20 ms at 48 kHz.
			int frameCount = Math.Min(count / WaveFormat.BlockAlign, 960);
			if (frameCount == 0) return 0;
			while (true)
			{
				// E.g. frames 48000 and frameCount 960 give 1000 + 20 + 150 = 1170 ms, so capture
				// buffers have filled before reading.
				double readyTime = (frames + frameCount) * 1000.0 / WaveFormat.SampleRate + 150;
				while (!stopped.WaitOne(0) && clock.Elapsed.TotalMilliseconds < readyTime)
				{
					// Waits at most 200 ms per step and wakes early on Stop.
					int wait = Math.Clamp((int)Math.Ceiling(readyTime - clock.Elapsed.TotalMilliseconds), 1, 200);
					if (stopped.WaitOne(wait)) break;
				}
				lock (gate)
				{
					while (changes.TryPeek(out var change) && change.AtFrame <= frames) paused = changes.Dequeue().Paused;
					if (finalFrames >= 0 && frames >= finalFrames)
					{
						// Pads with silence only until 0.25 s in total has been emitted (12000
						// frames at 48 kHz); longer recordings get 0 here, which ends encoding.
						int silentFrames = (int)Math.Min(frameCount, Math.Max(0L, WaveFormat.SampleRate / 4 - emittedFrames));
						Array.Clear(buffer, offset, silentFrames * WaveFormat.BlockAlign);
						emittedFrames += silentFrames;
						return silentFrames * WaveFormat.BlockAlign;
					}
					int readableFrames = frameCount;
					if (finalFrames >= 0) readableFrames = (int)Math.Min(readableFrames, finalFrames - frames);
					// Reads stop at the final frame or the next pause change, so each state switch
					// lands on its exact frame.
					if (changes.TryPeek(out var pending)) readableFrames = (int)Math.Min(readableFrames, pending.AtFrame - frames);
					int read = source.Read(buffer, offset, readableFrames * WaveFormat.BlockAlign);
					if (read == 0) return 0;
					frames += read / WaveFormat.BlockAlign;
					// Paused audio is still read, keeping the buffers drained, but it is skipped.
					if (paused) continue;
					emittedFrames += read / WaveFormat.BlockAlign;
					return read;
				}
			}
		}
		public void Dispose() => stopped.Dispose();
	}

	/// <summary>
	/// Applies the gain, hard-clips to [-1, 1] and reports the block's largest absolute sample.
	/// </summary>
	sealed class LimitedMix(ISampleProvider source, float gain, Action<float> report) : ISampleProvider
	{
		public WaveFormat WaveFormat => source.WaveFormat;
		public int Read(float[] buffer, int offset, int count)
		{
			int read = source.Read(buffer, offset, count); float peak = 0;
			for (int i = offset; i < offset + read; i++) { buffer[i] = Math.Clamp(buffer[i] * gain, -1, 1); peak = Math.Max(peak, Math.Abs(buffer[i])); }
			report(peak);
			return read;
		}
	}

	/// <summary>
	/// Averages even-indexed channels into the left channel and odd-indexed ones into the right,
	/// e.g. six channels give left = mean(0,2,4) and right = mean(1,3,5).
	/// </summary>
	sealed class StereoDownmix : ISampleProvider
	{
		readonly ISampleProvider source;
		float[] scratch = [];
		public StereoDownmix(ISampleProvider source)
		{
			this.source = source;
			WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
		}
		public WaveFormat WaveFormat { get; }
		public int Read(float[] buffer, int offset, int count)
		{
			int sourceChannels = source.WaveFormat.Channels;
			// Sized for count/2 frames of the source; the scratch array grows as needed and is
			// never shrunk.
			int scratchSize = count / 2 * sourceChannels;
			if (scratch.Length < scratchSize) scratch = new float[scratchSize];
			int frames = source.Read(scratch, 0, scratchSize) / sourceChannels;
			for (int frame = 0; frame < frames; frame++)
			{
				float left = 0, right = 0; int leftCount = 0, rightCount = 0;
				for (int channel = 0; channel < sourceChannels; channel++)
					if (channel % 2 == 0) { left += scratch[frame * sourceChannels + channel]; leftCount++; }
					else { right += scratch[frame * sourceChannels + channel]; rightCount++; }
				buffer[offset + frame * 2] = left / leftCount;
				buffer[offset + frame * 2 + 1] = right / rightCount;
			}
			return frames * 2;
		}
	}
}
