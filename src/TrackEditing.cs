/*
 * Keeps an edited track as a list of spans that point into cached audio, and records each edit as
 * a whole snapshot of that list for undo and redo. TrackEdits builds each new span list from Range
 * slices and hands it to Replace, which saves the previous list and clears redo. EditedTrackStream
 * plays any span list as one continuous PCM stream by seeking into each audio's cache file.
 * TrackExport encodes that stream to a temporary file and moves it into place. TrackEffects
 * renders a selection through a per-sample factor into a new TrackAudio with the selection's frame
 * count, the length ReplaceAudio requires.
 */
#nullable enable
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioScreen;

/// <summary>
/// История правок. Разрезы хранятся таблицей спанов, undo/redo перебирают
/// снимки. Проигрывание соединяет спаны в стрим без повторного декодирования.
/// </summary>
internal sealed class TrackEdits : IDisposable
{
    /// <summary>
    /// Current span list. A span with null Audio reads from Source, as the initial span and the
    /// stream's `Audio ?? source` lookups show.
    /// </summary>
    private List<TrackSegment> segments;
    /// <summary>
    /// history holds the states before each recorded edit and future holds states taken off by
    /// Undo; both keep arrays copied from the live list.
    /// </summary>
    private readonly List<TrackSegment[]> history = [], future = [];
    /// <summary>
    /// Every TrackAudio that any span has referenced, including ones reachable only through
    /// history, so undo can still read them; none are removed before Dispose.
    /// </summary>
    private readonly List<TrackAudio> owned;
    /// <summary>
    /// Copying stores spans only, so no sample data is duplicated; pasted spans share the same
    /// audio.
    /// </summary>
    private TrackSegment[] clipboard = [];

    public TrackEdits(TrackAudio source)
    {
        Source = source;
        segments = [ new TrackSegment(0, source.FrameCount) ];
        owned = [ source ];
    }

    public TrackAudio Source { get; }
    public IReadOnlyList<TrackSegment> Segments => segments;
    /// <summary>
    /// Recomputed by summing on every call, so Validate and Range pay a pass over all spans each
    /// time.
    /// </summary>
    public long FrameCount => segments.Sum(s => s.FrameCount);
    public bool CanUndo => history.Count > 0;
    public bool CanRedo => future.Count > 0;
    public int UndoCount => history.Count;
    public long ClipboardFrames => clipboard.Sum(s => s.FrameCount);

    public TrackSegment[] Snapshot() => segments.ToArray();
    public TrackSegment[] SnapshotRange(long start, long end) => Range(start, end).ToArray();

    /// <summary>Режет всё, кроме выделения.</summary>
    public void Keep(long start, long end)
    {
        if (start == end) throw new InvalidOperationException("Сначала выделите участок.");
        Replace(Range(start, end));
    }

    /// <summary>Режет выделенный участок, остальное сдвигается.</summary>
    public void Remove(long start, long end)
    {
        Validate(start, end);
        if (start == end) throw new InvalidOperationException("Сначала выделите участок.");
        // Range returns empty lists for both halves here, so without this check the track would
        // become empty.
        if (end - start == FrameCount) throw new InvalidOperationException("Нельзя удалить весь трек. Выделите часть.");
        Replace([.. Range(0, start), .. Range(end, FrameCount)]);
    }

    public void Undo()
    {
        if (!CanUndo) return;
        // The current state goes to future before restoring; ToList gives the live list its own
        // copy, so later edits leave the stored array intact.
        future.Add(Snapshot());
        segments = history[^1].ToList();
        history.RemoveAt(history.Count - 1);
    }

    public void Redo()
    {
        if (!CanRedo) return;
        history.Add(Snapshot());
        segments = future[^1].ToList();
        future.RemoveAt(future.Count - 1);
    }

    public void Copy(long start, long end)
    {
        if (start == end) throw new InvalidOperationException("Сначала выделите участок.");
        clipboard = SnapshotRange(start, end);
    }

    /// <summary>Вырезает выделение: оно уходит в буфер, остальное сдвигается.</summary>
    public void Cut(long start, long end)
    {
        // Copy runs first and validates through Range, and it fills the clipboard before the spans
        // are cut.
        if (end - start == FrameCount) throw new InvalidOperationException("Нельзя вырезать весь трек. Выделите часть.");
        Copy(start, end);
        Replace([.. Range(0, start), .. Range(end, FrameCount)]);
    }

    /// <summary>Вставляет скопированный участок в указанное место.</summary>
    public void Paste(long at)
    {
        Validate(at, at);
        if (clipboard.Length == 0) throw new InvalidOperationException("Сначала скопируйте или вырежьте участок.");
        // Example: 100 frames, a 10-frame clipboard and at = 40 give spans for 0..40, the
        // clipboard, then 40..100, 110 frames in all.
        Replace([.. Range(0, at), .. clipboard, .. Range(at, FrameCount)]);
    }

    /// <summary>Вставляет обработанный звук на место, без выделения.</summary>
    public void InsertAudio(long at, TrackAudio audio)
    {
        Validate(at, at);
        CheckFormat(audio);
        // The new span covers the whole inserted audio from its frame 0.
        Replace([ .. Range(0, at), new TrackSegment(0, audio.FrameCount, audio), .. Range(at, FrameCount) ]);
        // Added only after Replace returns, so if Range throws the audio is not owned here and is
        // not disposed by this class.
        owned.Add(audio);
    }

    /// <summary>Заменяет выделенный участок эффектом. Длина должна быть той же.</summary>
    public void ReplaceAudio(long start, long end, TrackAudio audio)
    {
        Validate(start, end);
        CheckFormat(audio);
        // Equal lengths keep every frame after the selection at the same position.
        if (end - start != audio.FrameCount) throw new InvalidOperationException("Длина эффекта не совпала с выделением.");
        Replace([.. Range(0, start), new TrackSegment(0, audio.FrameCount, audio), .. Range(end, FrameCount)]);
        owned.Add(audio);
    }

    private void CheckFormat(TrackAudio audio)
    {
        // Only rate and channel count are compared; EditedTrackStream reads every cache with
        // Source's format and block size.
        if (audio.WaveFormat.SampleRate != Source.WaveFormat.SampleRate ||
            audio.WaveFormat.Channels != Source.WaveFormat.Channels)
            throw new InvalidOperationException("Параметры звука не совпадают с треком.");
    }

    /// <summary>Указывает ли путь на один из исходных файлов трека.</summary>
    public bool IsOriginalPath(string path) =>
        owned.Any(a => Path.GetFullPath(path).Equals(a.OriginalPath, StringComparison.OrdinalIgnoreCase));

    public void Dispose()
    {
        foreach (TrackAudio audio in owned) audio.Dispose();
    }

    private void Replace(List<TrackSegment> next)
    {
        // Compares span by span using TrackSegment's equality; an edit that changes nothing is not
        // recorded and does not clear redo.
        if (segments.SequenceEqual(next)) return;
        future.Clear();
        // At most 50 undo steps are kept; the oldest is dropped first.
        if (history.Count == 50) history.RemoveAt(0);
        history.Add(Snapshot());
        segments = next;
    }

    private void Validate(long start, long end)
    {
        // An empty range (start == end) and end == FrameCount are both accepted.
        if (start < 0 || end < start || end > FrameCount)
            throw new ArgumentOutOfRangeException(nameof(start), "Некорректное выделение.");
    }

    /// <summary>
    /// Example: spans A(start 0, 100 frames) and B(start 500, 50 frames), Range(90, 120) gives
    /// A(90, 10) and B(500, 20).
    /// </summary>
    private List<TrackSegment> Range(long start, long end)
    {
        Validate(start, end);
        List<TrackSegment> items = [];
        long position = 0;
        foreach (TrackSegment segment in segments)
        {
            long from = Math.Max(start, position), to = Math.Min(end, position + segment.FrameCount);
            if (to > from) items.Add(new TrackSegment(segment.StartFrame + (from - position), to - from, segment.Audio));
            position += segment.FrameCount;
        }
        // An empty range returns an empty list instead of throwing, which Remove, Cut, Paste and
        // the insert methods rely on at the track edges.
        if (items.Count == 0 && start != end) throw new InvalidOperationException("Выделение не содержит звука.");
        return items;
    }
}

/// <summary>Таблица спанов как один поток.</summary>
internal sealed class EditedTrackStream : WaveStream
{
    private readonly TrackAudio source;
    private readonly TrackSegment[] segments;
    /// <summary>
    /// One read stream per distinct audio, opened once. The sharing flags let other handles write
    /// or delete the cache file while it is open.
    /// </summary>
    private readonly Dictionary<TrackAudio, FileStream> caches = [];
    /// <summary>
    /// Position and Read both change position and the shared FileStream positions, so they run
    /// under one lock.
    /// </summary>
    private readonly object gate = new();
    private long position;

    public EditedTrackStream(TrackAudio source, TrackSegment[] segments)
    {
        WaveFormat = source.WaveFormat;
        this.segments = segments;
        this.source = source;
        // Length is in bytes; checked throws instead of wrapping on overflow.
        Length = checked(segments.Sum(s => s.FrameCount) * WaveFormat.BlockAlign);
        try
        {
            foreach (TrackAudio audio in segments.Select(s => s.Audio ?? source).Distinct())
                caches.Add(audio, new FileStream(audio.CachePath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.RandomAccess));
        }
        catch
        {
            // Dispose never runs when a constructor throws, so streams already opened are closed
            // here.
            foreach (FileStream cache in caches.Values) cache.Dispose();
            throw;
        }
    }

    public override WaveFormat WaveFormat { get; }
    public override long Length { get; }

    public override long Position
    {
        get { lock (gate) return position; }
        // Rounds down to a frame boundary, then clamps; with BlockAlign 4, setting 10 gives 8.
        set { lock (gate) position = Math.Clamp(value - value % WaveFormat.BlockAlign, 0, Length); }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        lock (gate)
        {
            // At most 64 KiB per call and never past Length, so Read returns 0 at the end.
            int remaining = (int)Math.Min(Math.Min(count, 65536), Length - position);
            remaining -= remaining % WaveFormat.BlockAlign;
            int done = 0;
            long frame = position / WaveFormat.BlockAlign, start = 0;
            foreach (TrackSegment item in segments)
            {
                // Skips spans that end before the current frame; start tracks where each span
                // begins in the joined stream.
                if (frame >= start + item.FrameCount) { start += item.FrameCount; continue; }
                long within = frame - start;
                // Bytes taken from this span: the rest of the request or the rest of the span,
                // whichever is smaller.
                int chunk = (int)Math.Min(remaining - done, (item.FrameCount - within) * WaveFormat.BlockAlign);
                // A zero chunk means the request is already filled.
                if (chunk == 0) break;
                FileStream cache = caches[item.Audio ?? source];
                cache.Position = checked((item.StartFrame + within) * WaveFormat.BlockAlign);
                cache.ReadExactly(buffer, offset + done, chunk);
                done += chunk;
                // After the first span read, frame equals the next span's start, so within becomes
                // 0 there.
                frame += chunk / WaveFormat.BlockAlign;
                start += item.FrameCount;
            }
            position += done;
            return done;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) lock (gate) foreach (FileStream cache in caches.Values) cache.Dispose();
        base.Dispose(disposing);
    }
}

internal static class TrackExport
{
    public static void Save(TrackAudio source, TrackSegment[] segments, string output, string format,
        int bitrate, bool overwrite, CancellationToken token, IProgress<int>? progress = null)
    {
        // Full path form, so the comparison with OriginalPath is not fooled by a relative path.
        output = Path.GetFullPath(output);
        if (segments.Select(s => s.Audio ?? source).Append(source)
            .Any(a => output.Equals(a.OriginalPath, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Сохраните результат под другим именем. Исходный файл сохраняется целым.");
        string extension = format switch { "WAV" => ".wav", "FLAC" => ".flac", "MP3" => ".mp3", _ => throw new ArgumentException("Неизвестный формат.") };
        if (!Path.GetExtension(output).Equals(extension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Расширение файла должно быть " + extension);
        if (!overwrite && File.Exists(output)) throw new IOException("Файл уже существует. Выберите другое имя.");

        using EditedTrackStream stream = new(source, segments);
        if (stream.Length == 0) throw new InvalidOperationException("Трек пуст.");
        // Estimates 24-bit output as three bytes for every four stream bytes.
        if (format == "WAV" && stream.Length / 4 * 3 > AudioFileEncoder.MaxWavDataBytes)
            throw new IOException(AudioFileEncoder.WavLimitMessage);
        // The temporary file sits in the output folder, so the final File.Move stays on the same
        // volume.
        string temporary = Path.Combine(Path.GetDirectoryName(output)!, $".AudioScreen-{Guid.NewGuid():N}{extension}");
        try
        {
            ISampleProvider samples = stream.ToSampleProvider();
            // When the encoder offers no MP3 bitrates for this rate and channel count, the samples
            // are resampled to 48000 Hz.
            if (format == "MP3" && MediaFoundationEncoder.GetEncodeBitrates(NAudio.MediaFoundation.AudioSubtypes.MFAudioFormat_MP3,
                samples.WaveFormat.SampleRate, samples.WaveFormat.Channels).Length == 0)
                samples = new WdlResamplingSampleProvider(samples, 48000);
            IWaveProvider provider = format == "MP3" ? new SampleToWaveProvider16(samples) : new SampleToWaveProvider24(samples);
            AudioFileEncoder.Write(new ExportInput(provider, stream, token, progress), temporary, format, bitrate * 1000);
            // Checked before the move, so a cancelled export never replaces the output file.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, output, overwrite);
            progress?.Report(100);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Checks cancellation on every read and reports progress from the track position at most every
    /// 100 ms, capped at 99 so 100 comes only after the move.
    /// </summary>
    private sealed class ExportInput(IWaveProvider input, EditedTrackStream track, CancellationToken token, IProgress<int>? progress) : IWaveProvider
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        public WaveFormat WaveFormat => input.WaveFormat;
        public int Read(byte[] buffer, int offset, int count)
        {
            token.ThrowIfCancellationRequested();
            int read = input.Read(buffer, offset, count);
            if (clock.ElapsedMilliseconds >= 100)
            {
                progress?.Report((int)Math.Clamp(track.Position * 100 / track.Length, 0, 99));
                clock.Restart();
            }
            return read;
        }
    }
}

internal static class TrackEffects
{
    public static TrackAudio Render(TrackAudio source, TrackSegment[] selection, TrackEffect effect,
        CancellationToken token, IProgress<int>? progress = null)
    {
        using EditedTrackStream stream = new(source, selection);
        // Frame count of the selection; it sets the fade length and the size passed to Prepare.
        long frames = stream.Length / stream.WaveFormat.BlockAlign;
        if (frames == 0) throw new InvalidOperationException("Сначала выделите участок.");
        double gain = 1;
        // Normalize takes two passes: this one finds the peak and reports 0 to 30 percent, then
        // the stream is rewound for rendering.
        if (effect == TrackEffect.Normalize)
        {
            float peak = 0;
            ISampleProvider scan = stream.ToSampleProvider();
            float[] buffer = new float[8192];
            Stopwatch clock = Stopwatch.StartNew();
            for (int read; (read = scan.Read(buffer, 0, buffer.Length)) > 0;)
            {
                token.ThrowIfCancellationRequested();
                for (int i = 0; i < read; i++) peak = Math.Max(peak, Math.Abs(buffer[i]));
                if (clock.ElapsedMilliseconds >= 100)
                {
                    progress?.Report((int)(stream.Position * 30 / stream.Length));
                    clock.Restart();
                }
            }
            if (peak == 0) throw new InvalidOperationException("В выделении только тишина. Громкость не изменена.");
            // Scales the peak to 10^-0.05, about 0.891 (−1 dBFS); a peak of 0.5 gives a gain near
            // 1.78.
            gain = Math.Pow(10, -0.05) / peak;
            stream.Position = 0;
        }
        EffectSamples samples = new(stream.ToSampleProvider(), frames, effect, gain, token);
        // For Normalize, FinishProgress fits Prepare's progress into the 30 to 100 range after the
        // scan.
        return TrackAudio.Prepare(source.OriginalPath, samples.ToWaveProvider(), frames, token,
            effect == TrackEffect.Normalize ? new FinishProgress(progress) : progress);
    }

    private sealed class FinishProgress(IProgress<int>? progress) : IProgress<int>
    {
        /// <summary>
        /// Example: 50 becomes 30 + 35 = 65.
        /// </summary>
        public void Report(int value) => progress?.Report(30 + value * 70 / 100);
    }

    private sealed class EffectSamples(ISampleProvider input, long frames, TrackEffect effect, double gain, CancellationToken token) : ISampleProvider
    {
        private long samplesRead;
        public WaveFormat WaveFormat => input.WaveFormat;
        public int Read(float[] buffer, int offset, int count)
        {
            token.ThrowIfCancellationRequested();
            int read = input.Read(buffer, offset, count);
            for (int i = 0; i < read; i++)
            {
                // Samples are interleaved, so every channel of one frame gets the same factor.
                long frame = (samplesRead + i) / WaveFormat.Channels;
                // Runs from 0 at the first frame to 1 at the last; with 5 frames, frame 2 gives
                // 0.5. A single frame gets 0 for both fades.
                double position = frames == 1 ? 0 : frame / (double)(frames - 1);
                double value = effect switch
                {
                    TrackEffect.FadeIn => position,
                    TrackEffect.FadeOut => frames == 1 ? 0 : 1 - position,
                    _ => gain,
                };
                buffer[offset + i] = (float)(buffer[offset + i] * value);
            }
            samplesRead += read;
            return read;
        }
    }
}
