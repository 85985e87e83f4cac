/*
 * Decodes an audio file to 32-bit float PCM, copies it into a temporary file, and builds a
 * waveform table of at most 6000 min/max peaks in the same pass. Open keeps the source's own
 * format. Import first converts channels and sample rate to a target format. Both hand a wave
 * provider and a frame estimate to Prepare. Prepare returns a TrackAudio that owns the temporary
 * stream until Dispose. Cancellation and bad data raise exceptions, and any partial cache file is
 * discarded.
 */
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioScreen;

/// <summary>
/// TrackSegment is a span counted in frames, with an Audio reference that defaults to null.
/// AudioPeak is the lowest and highest sample in one peak bucket.
/// </summary>
internal readonly record struct TrackSegment(long StartFrame, long FrameCount, TrackAudio? Audio = null);
internal readonly record struct AudioPeak(float Minimum, float Maximum);

internal sealed class TrackAudio : IDisposable
{
    /// <summary>
    /// Opened with DeleteOnClose, so disposing this stream also removes the temporary file.
    /// </summary>
    private readonly FileStream cache;
    private TrackAudio(string path, FileStream cache, WaveFormat format, long frames, long framesPerPeak, AudioPeak[] peaks)
    {
        OriginalPath = path;
        this.cache = cache;
        WaveFormat = format;
        FrameCount = frames;
        FramesPerPeak = framesPerPeak;
        Peaks = peaks;
    }

    public string OriginalPath { get; }
    public string CachePath => cache.Name;
    public WaveFormat WaveFormat { get; }
    public long FrameCount { get; }
    /// <summary>
    /// Bucket width after any doubling in Prepare. The last bucket may cover fewer frames.
    /// </summary>
    public long FramesPerPeak { get; }
    public AudioPeak[] Peaks { get; }

    public static TrackAudio Open(string path, CancellationToken token, IProgress<int>? progress = null)
    {
        path = Path.GetFullPath(path);
        using var reader = new MediaFoundationReader(path, new MediaFoundationReader.MediaFoundationReaderSettings { RequestFloatOutput = true });
        // The exact frame count comes from bytes over BlockAlign. For example, stereo float has
        // 8-byte frames.
        return Prepare(path, reader, reader.Length / reader.WaveFormat.BlockAlign, token, progress);
    }

    public static TrackAudio Import(string path, WaveFormat target, CancellationToken token, IProgress<int>? progress = null)
    {
        using var reader = new MediaFoundationReader(path, new MediaFoundationReader.MediaFoundationReaderSettings { RequestFloatOutput = true });
        ISampleProvider provider = reader.ToSampleProvider();
        // Channels are checked before conversion because only mono-stereo converters are used
        // here.
        if (provider.WaveFormat.Channels is not (1 or 2))
            throw new NotSupportedException("Поддерживаются моно и стерео.");
        if (provider.WaveFormat.Channels != target.Channels)
            provider = target.Channels == 2 ? new MonoToStereoSampleProvider(provider) : new StereoToMonoSampleProvider(provider);
        if (provider.WaveFormat.SampleRate != target.SampleRate)
            provider = new WdlResamplingSampleProvider(provider, target.SampleRate);
        // After resampling the exact length is unknown, so the length is estimated from the
        // duration. The estimate only sets the first bucket width and the progress values.
        long estimatedFrames = (long)(reader.TotalTime.TotalSeconds * target.SampleRate);
        return Prepare(Path.GetFullPath(path), provider.ToWaveProvider(), estimatedFrames, token, progress);
    }

    public static TrackAudio Prepare(string path, IWaveProvider reader, long estimatedFrames, CancellationToken token,
        IProgress<int>? progress = null)
    {
        token.ThrowIfCancellationRequested();
        var format = reader.WaveFormat;
        // Float output is requested by Open, and Import goes through a sample provider. Any other
        // encoding is rejected here.
        if (format.Encoding != WaveFormatEncoding.IeeeFloat || format.BitsPerSample != 32)
            throw new NotSupportedException("Windows не смогла подготовить звук для редактирования.");
        if (format.Channels is not (1 or 2))
            throw new NotSupportedException("Редактор поддерживает моно и стерео.");

        var stream = new FileStream(Path.Combine(Path.GetTempPath(), $"AudioScreen-editor-{Guid.NewGuid():N}.pcm"),
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete, 1 << 16,
            FileOptions.DeleteOnClose | FileOptions.SequentialScan);
        try
        {
            var peaks = new List<AudioPeak>(6000);
            // This is the ceiling of estimate/6000, so the estimate fits in 6000 buckets. For
            // example, 1,000,000 frames gives 1,005,999/6000 = 167. Max keeps the width at least 1
            // when the estimate is 0.
            long framesPerPeak = Math.Max(1, (estimatedFrames + 5999) / 6000);
            long inBucket = 0, frames = 0;
            // Both start at 0, so every peak's range includes zero.
            float min = 0, max = 0;
            var bytes = new byte[80 * 1024];
            // Buffer.BlockCopy reads the same bytes as floats, so samples holds count/4 values per
            // read.
            var samples = new float[bytes.Length / sizeof(float)];
            var sw = Stopwatch.StartNew();
            int count;
            while ((count = reader.Read(bytes, 0, bytes.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                // Each read must hold whole frames, because the loop below steps one frame at a
                // time.
                if (count % format.BlockAlign != 0)
                    throw new InvalidDataException("Неполные звуковые данные.");
                stream.Write(bytes, 0, count);
                Buffer.BlockCopy(bytes, 0, samples, 0, count);
                for (int s = 0; s < count / sizeof(float); s += format.Channels)
                {
                    // One peak covers all channels of its frames together.
                    for (int c = 0; c < format.Channels; c++)
                    {
                        float value = samples[s + c];
                        if (!float.IsFinite(value))
                            throw new InvalidDataException("В файле обнаружены некорректные звуковые данные.");
                        min = Math.Min(min, value);
                        max = Math.Max(max, value);
                    }
                    frames++;
                    if (++inBucket == framesPerPeak)
                    {
                        peaks.Add(new AudioPeak(min, max));
                        min = max = 0;
                        inBucket = 0;
                        // When the table reaches 6000 peaks, neighbouring pairs merge into 3000
                        // and the bucket width doubles. This keeps the table bounded even if the
                        // estimate was too low. For example, 6000 peaks of 167 frames become 3000
                        // peaks of 334. inBucket is already 0, so the next bucket starts cleanly
                        // at the new width.
                        if (peaks.Count == 6000)
                        {
                            for (int i = 0; i < 3000; i++)
                                peaks[i] = new AudioPeak(Math.Min(peaks[i * 2].Minimum, peaks[i * 2 + 1].Minimum),
                                    Math.Max(peaks[i * 2].Maximum, peaks[i * 2 + 1].Maximum));
                            peaks.RemoveRange(3000, 3000);
                            framesPerPeak *= 2;
                        }
                    }
                }
                // Progress is reported at most every 100 ms. It is capped at 99 until the end, and
                // stays 0 when there is no estimate.
                if (sw.ElapsedMilliseconds >= 100)
                {
                    progress?.Report(estimatedFrames > 0 ? (int)Math.Clamp(frames * 100 / estimatedFrames, 0, 99) : 0);
                    sw.Restart();
                }
            }
            token.ThrowIfCancellationRequested();
            if (frames == 0)
                throw new InvalidDataException("В файле нет звука.");
            // A partly filled final bucket is still kept.
            if (inBucket != 0)
                peaks.Add(new AudioPeak(min, max));
            stream.Flush();
            progress?.Report(100);
            // From here on, the stream belongs to the returned TrackAudio.
            return new TrackAudio(path, stream, format, frames, framesPerPeak, [.. peaks]);
        }
        catch
        {
            // Any failure, including cancellation, closes the stream, which deletes the partial
            // cache file.
            stream.Dispose();
            throw;
        }
    }

    public void Dispose() => cache.Dispose();
}
