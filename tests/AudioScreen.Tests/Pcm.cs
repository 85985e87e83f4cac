using NAudio.Wave;

namespace AudioScreen;

/// <summary>Float PCM that the tests make themselves, handed to the editor as TrackAudio.Open would.</summary>
static class Pcm
{
    public static readonly string SourcePath = Path.Combine(Path.GetTempPath(), "AudioScreen-tests-source.wav");

    public static TrackAudio Track(float[] samples, int channels = 1, int sampleRate = 8000, long? estimatedFrames = null)
    {
        var bytes = new byte[samples.Length * sizeof(float)];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        var reader = new RawSourceWaveStream(new MemoryStream(bytes), WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels));
        return TrackAudio.Prepare(SourcePath, reader, estimatedFrames ?? samples.Length / channels, CancellationToken.None);
    }

    /// <summary>A mono track whose frame n holds the value n, so read-back frames name their origin.</summary>
    public static TrackAudio Numbered(int frames) => Track(Enumerable.Range(0, frames).Select(n => (float)n).ToArray());

    /// <summary>The edited track's samples, read through EditedTrackStream as playback and export read it.</summary>
    public static float[] Read(TrackEdits edits)
    {
        using var stream = new EditedTrackStream(edits.Source, edits.Snapshot());
        var provider = stream.ToSampleProvider();
        var samples = new List<float>();
        var buffer = new float[4096];
        for (int read; (read = provider.Read(buffer, 0, buffer.Length)) > 0;) samples.AddRange(buffer.Take(read));
        return [.. samples];
    }
}
