/*
 * Checks how TrackAudio.Prepare reads raw float PCM into a frame count and a min/max peak list,
 * and which formats or empty inputs it refuses.
 */
using NAudio.Wave;
using Xunit;

namespace AudioScreen;

public class TrackAudioTests
{
    [Fact]
    public void LongAudioKeepsBetween3000And6000PeaksThatSpanTheirFrames()
    {
        // A spread of values in -1..1. For example, n = 1 gives 7919 % 2001 = 1916, shifted to 916
        // and scaled to 0.916.
        float[] samples = Enumerable.Range(0, 100_000).Select(n => (n * 7919 % 2001 - 1000) / 1000f).ToArray();

        // A low estimate starts with one frame a peak, so the peaks must merge as they fill.
        using var audio = Pcm.Track(samples, estimatedFrames: 1000);

        Assert.Equal(100_000, audio.FrameCount);
        Assert.InRange(audio.Peaks.Length, 3000, 6000);
        // 100,000 frames at 32 frames a peak give 3125 peaks, inside the asserted range.
        Assert.Equal(32, audio.FramesPerPeak);
        for (int i = 0; i < audio.Peaks.Length; i++)
        {
            // Each peak covers its own FramesPerPeak frames. Appending 0 makes the expected
            // minimum at most 0 and the maximum at least 0.
            var frames = samples.Skip(i * (int)audio.FramesPerPeak).Take((int)audio.FramesPerPeak).Append(0).ToArray();
            Assert.Equal(new AudioPeak(frames.Min(), frames.Max()), audio.Peaks[i]);
        }
    }

    [Fact]
    public void PrepareRefusesInputTheEditorCannotHold()
    {
        static TrackAudio Prepare(WaveFormat format, int bytes) =>
            TrackAudio.Prepare(Pcm.SourcePath, new RawSourceWaveStream(new MemoryStream(new byte[bytes]), format), 0, CancellationToken.None);

        // 16-bit integer input and three-channel float are refused as unsupported, and a stream
        // with no bytes is refused as invalid data.
        Assert.Throws<NotSupportedException>(() => Prepare(new WaveFormat(8000, 16, 1), 16));
        Assert.Throws<NotSupportedException>(() => Prepare(WaveFormat.CreateIeeeFloatWaveFormat(8000, 3), 48));
        Assert.Throws<InvalidDataException>(() => Prepare(WaveFormat.CreateIeeeFloatWaveFormat(8000, 1), 0));
    }
}
