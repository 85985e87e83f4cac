/*
 * Exports an edited stereo 44.1 kHz sine track with TrackExport.Save into a temporary folder. It
 * checks the written 24-bit WAV and the progress reports. It also checks that refused or cancelled
 * saves leave an existing file and the folder as they were.
 */
using NAudio.Wave;
using Xunit;

namespace AudioScreen;

public sealed class TrackExportTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("AudioScreen-export-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Records every reported progress value so the test can check the final one.
    /// </summary>
    sealed class Reports : IProgress<int>
    {
        public readonly List<int> Values = [];
        public void Report(int value) => Values.Add(value);
    }

    static TrackEdits Edited()
    {
        // 2000 interleaved samples over two channels are 1000 frames. Removing frames 100..299
        // leaves 800.
        float[] wave = Enumerable.Range(0, 2000).Select(n => MathF.Sin(n * 0.01f) * 0.9f).ToArray();
        var edits = new TrackEdits(Pcm.Track(wave, channels: 2, sampleRate: 44100));
        edits.Remove(100, 300);
        return edits;
    }

    [Fact]
    public void SaveWritesThe24BitWavOfTheEditedTrack()
    {
        using var edits = Edited();
        string output = Path.Combine(folder, "изменено.wav");
        var reports = new Reports();

        TrackExport.Save(edits.Source, edits.Snapshot(), output, "WAV", 192, false, CancellationToken.None, reports);

        using (var reader = new WaveFileReader(output))
        {
            Assert.Equal(24, reader.WaveFormat.BitsPerSample);
            Assert.Equal(44100, reader.WaveFormat.SampleRate);
            // SampleCount counts frames, so 800 frames here are the 1600 interleaved floats read
            // below.
            Assert.Equal(800, reader.SampleCount);
            var samples = new float[1600];
            Assert.Equal(1600, reader.ToSampleProvider().Read(samples, 0, samples.Length));
            // The exported samples match the in-memory edit within 1e-6, which is coarser than the
            // 24-bit step.
            Assert.Equal(Pcm.Read(edits), samples, (a, b) => Math.Abs(a - b) < 1e-6);
        }
        Assert.Equal(100, reports.Values.Last());
        // Only the target file exists afterwards, so no temporary file is left behind.
        Assert.Equal([output], Directory.GetFiles(folder));
    }

    [Fact]
    public void SaveRefusesUnsafeTargetsAndKeepsTheExistingFile()
    {
        using var edits = Edited();
        string existing = Path.Combine(folder, "existing.wav");
        File.WriteAllText(existing, "прежний файл");
        void Save(string output, string format, bool overwrite, CancellationToken token) =>
            TrackExport.Save(edits.Source, edits.Snapshot(), output, format, 192, overwrite, token);

        // Writing over the source file is refused, as is a .mp3 name with the WAV format.
        Assert.Throws<InvalidOperationException>(() => Save(Pcm.SourcePath, "WAV", true, CancellationToken.None));
        Assert.Throws<InvalidOperationException>(() => Save(Path.Combine(folder, "out.mp3"), "WAV", true, CancellationToken.None));
        // Without the overwrite flag an existing target throws IOException.
        Assert.Throws<IOException>(() => Save(existing, "WAV", false, CancellationToken.None));
        // A cancelled export has already started its temporary file, which it removes again.
        Assert.Throws<OperationCanceledException>(() => Save(existing, "WAV", true, new CancellationToken(true)));

        // None of the refused or cancelled saves changed the existing file or left another file
        // behind.
        Assert.Equal("прежний файл", File.ReadAllText(existing));
        Assert.Equal([existing], Directory.GetFiles(folder));
    }
}
