/*
 * Hosts a single-track audio editor: it opens a file, draws its waveform, lets the user select a
 * frame range, applies edits with undo and redo, previews sound through WASAPI and exports to MP3,
 * FLAC or WAV. Decoding, importing, effect rendering and saving run on the thread pool under one
 * CancellationTokenSource in `operation`; while it exists, IsBusy is true and the entry points
 * that check it return early. EndOperation clears it and performs any close that was deferred. All
 * positions are frame indices: `cursor` is the playhead, and `dirty` comes from comparing the
 * current segment snapshot with the one last loaded or saved.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using WpfPrimitives = System.Windows.Controls.Primitives;

namespace AudioScreen;

internal partial class EditorWindow : Window
{
    /// <summary>
    /// True from the moment a load, edit or export creates `operation` until EndOperation disposes
    /// it and sets it to null.
    /// </summary>
    public bool IsBusy => operation is not null;

    private readonly AppSettings settings;
    /// <summary>
    /// Every 100 ms tick calls UpdatePlaybackPosition, which returns at once unless a preview is
    /// playing.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Null until the first successful load. The window owns it and disposes it when another file
    /// replaces it and when the window closes.
    /// </summary>
    private TrackEdits? edits;
    private WasapiOut? player;
    /// <summary>
    /// The stream fed to `player`. StopPlayback disposes both and sets both to null, so only one
    /// preview exists at a time.
    /// </summary>
    private EditedTrackStream? playingStream;
    private CancellationTokenSource? operation;
    private long cursor;
    /// <summary>
    /// Frame where the current preview stream starts. Output positions count from zero, so this is
    /// added to turn them back into track frames.
    /// </summary>
    private long previewBase;
    /// <summary>
    /// These three flags are set while code writes a control's value, so that control's change
    /// handler ignores the echo instead of treating it as user input.
    /// </summary>
    private bool syncingSelection;
    private bool syncingPosition;
    private bool syncingTimeline;
    private bool dirty;
    public bool IsClosed { get; private set; }
    /// <summary>
    /// Set by OnClosing when the user closes during an operation; EndOperation then calls Close
    /// again once the work has stopped.
    /// </summary>
    private bool closeAfterOperation;
    /// <summary>
    /// Segment snapshot taken when the file was loaded or last saved; RefreshTrack compares against
    /// it to compute `dirty`.
    /// </summary>
    private TrackSegment[] savedSegments = Array.Empty<TrackSegment>();

    public EditorWindow(System.Drawing.Icon icon, AppSettings settings, string? initialFile = null)
    {
        this.settings = settings;
        InitializeComponent();
        Icon = Program.WindowIcon(icon);
        // Сначала показываем выбранный в прошлый раз формат, а последующие замены сразу записываем.
        quality.SelectedIndex = settings.EditorFormat switch {
            "FLAC" => 3,
            "WAV" => 4,
            _ => settings.EditorBitrate == 128 ? 0 : settings.EditorBitrate == 320 ? 2 : 1
        };
        // Index 0 means MP3 128, 1 means MP3 192, 2 means MP3 320, 3 means FLAC and 4 means WAV.
        // The handler is attached only after the initial index is set, so restoring the stored
        // choice does not write settings back.
        quality.SelectionChanged += SaveFormatChoice;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SourceInitialized += (_, _) => AppAppearance.ApplyTitleBar(this);
        // На маленьком экране сделать окно шире монитора нельзя, иначе важные кнопки уйдут за край.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 32);
        // The 32-pixel margin keeps the window inside the work area; for example, a 1400-pixel
        // window on a 1366-pixel work area becomes 1334 pixels wide.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 32);
        open.Click += async (_, _) => await ChooseFileAsync();
        all.Click += (_, _) => { if (edits is not null) { wave.SelectRange(0, edits.FrameCount, false); SyncSelection(); } };
        // Any change of selection stops the preview and moves the playhead to the selection start.
        wave.SelectionChanged += (_, _) => { StopPlayback(); cursor = wave.SelectionStart; SyncSelection(); UpdatePosition(); };
        wave.ViewChanged += (_, _) => UpdateZoom();
        zoomIn.Click += (_, _) => wave.ZoomIn();
        zoomOut.Click += (_, _) => wave.ZoomOut();
        zoomSelection.Click += (_, _) => wave.ShowSelection();
        zoomAll.Click += (_, _) => wave.ShowAll();
        // Maps the scrollbar value to the first visible frame. For example, with 480000 frames,
        // 48000 visible, Value 50 and Maximum 100, the view scrolls to (480000 − 48000) × 50 / 100
        // = 216000. UpdateZoom sets syncingTimeline while writing the value back, so this handler
        // does not scroll again.
        timeline.ValueChanged += (_, _) => { if (!syncingTimeline && edits is not null) wave.ScrollTo((long)((edits.FrameCount - wave.ViewFrames) * timeline.Value / timeline.Maximum)); };
        // Enter подтверждает ручной ввод, а прежние верные границы возвращаются, если значение не подходит.
        foreach (var input in new[] { start, end })
        {
            input.LostKeyboardFocus += (_, _) => NumericSelection();
            input.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { NumericSelection(); e.Handled = true; } };
        }
        keep.Click += (_, _) => ChangeTrack(() => edits!.Keep(wave.SelectionStart, wave.SelectionEnd));
        // `at` is read before the edit runs, so after the removal the selection and cursor
        // collapse to the point where the removed range began.
        remove.Click += (_, _) => { var at = wave.SelectionStart; ChangeTrack(() => edits!.Remove(at, wave.SelectionEnd), at, at); };
        undo.Click += (_, _) => ChangeTrack(() => edits!.Undo());
        redo.Click += (_, _) => ChangeTrack(() => edits!.Redo());
        copy.Click += (_, _) => CopySelection();
        cut.Click += (_, _) => { var at = wave.SelectionStart; ChangeTrack(() => edits!.Cut(at, wave.SelectionEnd), at, at); };
        // Both arguments are evaluated before ChangeTrack runs, so the selection covers exactly
        // the pasted length starting at the old selection start.
        paste.Click += (_, _) => { var at = wave.SelectionStart; ChangeTrack(() => edits!.Paste(at), at, at + edits!.ClipboardFrames); };
        append.Click += async (_, _) => await AppendFileAsync();
        fadeIn.Click += async (_, _) => await ApplyEffectAsync(TrackEffect.FadeIn);
        fadeOut.Click += async (_, _) => await ApplyEffectAsync(TrackEffect.FadeOut);
        normalize.Click += async (_, _) => await ApplyEffectAsync(TrackEffect.Normalize);
        play.Click += (_, _) => Play();
        pause.Click += (_, _) => { try { player?.Pause(); UpdateControls(); } catch (Exception ex) { StopPlayback(); SetStatus("Не удалось включить паузу: " + ex.Message, true); } };
        stop.Click += (_, _) => { StopPlayback(); cursor = 0; UpdatePosition(); };
        // The slider runs from 0 to 1000, in thousandths of the track. For example, Value 250 on a
        // 441000-frame track puts the cursor at frame 110250.
        position.ValueChanged += (_, _) => { if (!syncingPosition && edits is not null) { StopPlayback(); cursor = (long)(edits.FrameCount * position.Value / 1000); UpdatePosition(); } };
        save.Click += async (_, _) => await SaveAsync();
        cancel.Click += (_, _) => operation?.Cancel();
        timer.Tick += (_, _) => UpdatePlaybackPosition();
        timer.Start();
        // The start-up file is loaded only once the window is shown, and only if it still exists.
        Loaded += async (_, _) => { if (initialFile is not null && File.Exists(initialFile)) await LoadAsync(initialFile); };
        Closing += OnClosing;
        // IsClosed is set first, so StopPlayback and any late callbacks skip updating controls on
        // the closed window.
        Closed += (_, _) => { IsClosed = true; timer.Stop(); wave.Dispose(); StopPlayback(); edits?.Dispose(); };
        PreviewKeyDown += EditorKeyDown;
        UpdateControls();
    }

    /// <summary>
    /// Runs as a window-level preview handler, so it sees Ctrl shortcuts before the focused control
    /// does.
    /// </summary>
    private void EditorKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // В полях ввода Ctrl+C/V/X должны работать как обычное редактирование текста.
        if (IsBusy || Keyboard.FocusedElement is System.Windows.Controls.TextBox || Keyboard.Modifiers != ModifierKeys.Control) return;
        WpfButton? button = e.Key switch {
            Key.Z => undo,
            Key.Y => redo,
            Key.C => copy,
            Key.X => cut,
            Key.V => paste,
            _ => null
        };
        if (button is null) return;
        // A shortcut raises the button's Click, so it follows the same handler and enablement as a
        // mouse click. When the button is disabled the key is still marked handled and does
        // nothing.
        if (button.IsEnabled) button.RaiseEvent(new RoutedEventArgs(WpfPrimitives.ButtonBase.ClickEvent));
        e.Handled = true;
    }

    private async Task ChooseFileAsync()
    {
        if (IsBusy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog {
            Title = "Открыть аудиофайл",
            Filter = "Аудиофайлы|*.mp3;*.flac;*.wav;*.m4a;*.aac;*.wma|Все файлы|*.*",
            RestoreDirectory = true
        };
        // The discard prompt comes only after a file is picked, so cancelling the dialog never
        // asks about unsaved changes.
        if (!dialog.ShowDialog(this).GetValueOrDefault() || !ConfirmDiscard()) return;
        await LoadAsync(dialog.FileName);
    }

    /// <summary>
    /// Decodes on the thread pool, then swaps in the new track on the UI thread. Until the new
    /// TrackEdits takes it over, `prepared` holds the decoded audio; it is then set to null so that
    /// the finally block disposes it only on cancellation or failure.
    /// </summary>
    private async Task LoadAsync(string path)
    {
        StopPlayback();
        operation = new();
        SetStatus("Чтение файла и подготовка звуковой волны…");
        progress.Value = 0;
        UpdateControls();
        TrackAudio? prepared = null;
        try
        {
            var token = operation.Token;
            var reporter = Progress();
            prepared = await Task.Run(() => TrackAudio.Open(path, token, reporter));
            // A cancel that arrives after decoding has finished still discards the result, and the
            // current track stays loaded.
            token.ThrowIfCancellationRequested();
            // The view is detached before the old edits are disposed, so it never holds a track
            // that has already been released.
            wave.SetTrack(null, true);
            edits?.Dispose();
            edits = new(prepared);
            prepared = null;
            // The freshly loaded state becomes the saved baseline, so the file starts out with no
            // unsaved changes.
            savedSegments = edits.Snapshot();
            dirty = false;
            cursor = 0;
            wave.SetTrack(edits, true);
            SyncSelection();
            UpdatePosition();
            UpdateFileInfo();
            SetStatus("Колесико — масштаб. Щелчок по дорожке и ← / → — выделение. Для конвертации выберите формат и сохраните файл.");
        }
        catch (OperationCanceledException) { SetStatus("Открытие файла отменено."); }
        catch (Exception ex) { SetStatus("Не удалось открыть файл: " + ex.GetBaseException().Message, true); }
        finally { prepared?.Dispose(); EndOperation(); }
    }

    /// <summary>
    /// The Progress&lt;int&gt; is created on the UI thread, so reports from the worker are posted
    /// back there. Values are clamped to the 0–100 bar and dropped once the window has closed.
    /// </summary>
    private IProgress<int> Progress() => new Progress<int>(value => {
        if (!IsClosed) progress.Value = Math.Clamp(value, 0, 100);
    });

    private void EndOperation()
    {
        operation?.Dispose();
        operation = null;
        UpdateControls();
        // `operation` is already null at this point, so IsBusy is false and the second Close
        // reaches ConfirmDiscard in OnClosing.
        if (closeAfterOperation)
        {
            closeAfterOperation = false;
            Close();
        }
    }

    /// <summary>
    /// Runs a synchronous edit and compares snapshots from before and after it. An edit that
    /// changes nothing returns before refreshing and before UpdateControls. Exceptions from the
    /// edit only appear in the status line.
    /// </summary>
    private void ChangeTrack(Action action, long? selectionStart = null, long? selectionEnd = null)
    {
        if (edits is null || IsBusy) return;
        StopPlayback();
        try
        {
            var before = edits.Snapshot();
            action();
            // Если вставка, вырезка или другое изменение по факту не поменяло трек, не стоит
            // сообщать «Изменение применено» и обновлять дорожку.
            if (before.SequenceEqual(edits.Snapshot())) return;
            RefreshTrack(selectionStart, selectionEnd);
            SetStatus("Изменение применено. Его можно отменить. Чтобы получить файл, нажмите «Сохранить как…».");
        }
        catch (Exception ex) { SetStatus(ex.Message, true); }
        UpdateControls();
    }

    private void RefreshTrack(long? from = null, long? to = null)
    {
        // Because it compares with the saved snapshot, undoing back to the saved state clears
        // `dirty` again.
        dirty = !edits!.Snapshot().SequenceEqual(savedSegments);
        // Without a `from`, as after Keep, Undo or Redo, the cursor goes to frame 0. Otherwise it
        // is clamped to the new length.
        cursor = Math.Clamp(from ?? 0, 0, edits.FrameCount);
        wave.SetTrack(edits, false);
        if (from is not null) wave.SelectRange(from.Value, to ?? from.Value, false);
        // Свежесозданная монтажная дорожка тоже может быть шире экрана дорожки.
        wave.RevealSelection();
        SyncSelection();
        UpdatePosition();
        UpdateFileInfo();
    }

    private void CopySelection()
    {
        if (edits is null || IsBusy) return;
        try
        {
            edits.Copy(wave.SelectionStart, wave.SelectionEnd);
            // The length is clipboard frames divided by the sample rate; for example, 96000 frames
            // at 48000 Hz shows 2 seconds.
            SetStatus($"Скопировано {WaveformView.EditorTime((double)edits.ClipboardFrames / edits.Source.WaveFormat.SampleRate)}. Щёлкните в месте вставки и нажмите «Вставить».");
        }
        catch (Exception ex) { SetStatus(ex.Message, true); }
        UpdateControls();
    }

    private async Task ApplyEffectAsync(TrackEffect effect)
    {
        // An empty selection does nothing, because there is no range for the effect to render.
        if (edits is null || IsBusy || wave.SelectionEnd <= wave.SelectionStart) return;
        // Эффект применяется только к выделению, остальные фрагменты остаются ссылками
        // на уже загруженный исходный звук и не пересчитываются.
        var source = edits.Source;
        var from = wave.SelectionStart;
        var to = wave.SelectionEnd;
        // The source, the bounds and the segments of the range are captured on the UI thread
        // before the render runs in the background.
        var selection = edits.SnapshotRange(from, to);
        await PrepareEditAsync((token, reporter) => TrackEffects.Render(source, selection, effect, token, reporter),
            audio => edits.ReplaceAudio(from, to, audio), from, "Применение эффекта…");
    }

    private async Task AppendFileAsync()
    {
        if (edits is null || IsBusy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog {
            Title = "Добавить аудиофайл в конец трека",
            Filter = "Аудиофайлы|*.mp3;*.flac;*.wav;*.m4a;*.aac;*.wma|Все файлы|*.*",
            RestoreDirectory = true
        };
        if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
        // The insertion point is fixed at the current end of the track. The imported file is given
        // the track's WaveFormat so that the new piece matches the existing source.
        var at = edits.FrameCount;
        var format = edits.Source.WaveFormat;
        await PrepareEditAsync((token, reporter) => TrackAudio.Import(dialog.FileName, format, token, reporter),
            audio => edits.InsertAudio(at, audio), at, "Подготовка и склейка файла…");
    }

    /// <summary>
    /// Shared by effects and appends. `prepare` runs on the thread pool and `commit` runs on the UI
    /// thread. The new audio is then selected from `from` to `from` plus its frame count, so the
    /// result is highlighted.
    /// </summary>
    private async Task PrepareEditAsync(Func<CancellationToken, IProgress<int>, TrackAudio> prepare, Action<TrackAudio> commit, long from, string message)
    {
        StopPlayback();
        operation = new();
        progress.Value = 0;
        UpdateControls();
        SetStatus(message);
        TrackAudio? prepared = null;
        try
        {
            var token = operation.Token;
            var reporter = Progress();
            prepared = await Task.Run(() => prepare(token, reporter));
            // Если операция отменена после завершения конвертации, новый кусок не должен частично
            // попасть в дорожку.
            token.ThrowIfCancellationRequested();
            // The frame count is read before `commit` takes over `prepared`, which is then set to
            // null so the finally block does not dispose audio the track now owns.
            var inserted = prepared.FrameCount;
            commit(prepared);
            prepared = null;
            RefreshTrack(from, from + inserted);
            SetStatus("Изменение применено. «Отменить» или Ctrl+Z вернёт прежний звук. Результат сохраняется кнопкой «Сохранить как…».");
        }
        catch (OperationCanceledException) { SetStatus("Операция отменена. Трек не изменён."); }
        catch (Exception ex) { SetStatus("Не удалось применить изменение: " + ex.GetBaseException().Message, true); }
        finally
        {
            prepared?.Dispose();
            EndOperation();
        }
    }

    private void UpdateZoom()
    {
        var ready = edits is not null && !IsBusy && edits.FrameCount > 0;
        // Дальше 1 мс масштабировать нельзя, иначе дорожка превращается в непонятную россыпь столбиков.
        zoomIn.IsEnabled = ready && wave.ViewFrames > Math.Max(1, edits!.Source.WaveFormat.SampleRate / 1000);
        zoomOut.IsEnabled = zoomAll.IsEnabled = ready && wave.ViewFrames < edits!.FrameCount;
        zoomSelection.IsEnabled = ready && wave.SelectionEnd > wave.SelectionStart;
        timeline.IsEnabled = ready && wave.ViewFrames < edits!.FrameCount;
        var hidden = (edits?.FrameCount ?? 0) - wave.ViewFrames;
        syncingTimeline = true;
        // Полоса времени показывает, в какой части дорожки находится увеличенный участок.
        timeline.Value = hidden <= 0 ? 0 : Math.Clamp(wave.ViewStart * timeline.Maximum / hidden, 0, timeline.Maximum);
        syncingTimeline = false;
        zoomInfo.Text = ready ? "Видно: " + WaveformView.EditorTime((double)wave.ViewFrames / edits!.Source.WaveFormat.SampleRate) : "";
    }

    private void SyncSelection()
    {
        if (edits is null) return;
        // While this flag is set, NumericSelection returns at once, so rewriting the fields is
        // never taken for user input.
        syncingSelection = true;
        // The fields show milliseconds, rounded; NumericSelection keeps the exact frame of a field
        // whose text is unchanged.
        decimal rate = edits.Source.WaveFormat.SampleRate;
        start.Text = (wave.SelectionStart / rate).ToString("0.000");
        end.Text = (wave.SelectionEnd / rate).ToString("0.000");
        syncingSelection = false;
        selectionInfo.Text = "Выделено: " + WaveformView.EditorTime((wave.SelectionEnd - wave.SelectionStart) / (double)rate);
        UpdateControls();
    }

    /// <summary>
    /// Commits the typed start and end times in seconds. Invalid input puts the fields back to the
    /// current selection. A field whose text matches what SyncSelection would write keeps its exact
    /// frame instead of the rounded value.
    /// </summary>
    private void NumericSelection()
    {
        if (syncingSelection || edits is null || IsBusy) return;
        // The upper limit is the track length rounded up to whole milliseconds. For example,
        // 100001 frames at 48000 Hz is 2083.354… ms, so the limit is 2.084 s, which still accepts
        // the rounded end value that SyncSelection shows.
        if (!TryParseNumber(start.Text, out var first) || !TryParseNumber(end.Text, out var last) ||
            first < 0 || last < first || last > decimal.Ceiling((decimal)edits.FrameCount * 1000 / edits.Source.WaveFormat.SampleRate) / 1000)
        {
            SetStatus("Укажите начало и конец в секундах: от 0 до длины трека. Конец должен быть не раньше начала.", true);
            SyncSelection();
            return;
        }

        int rate = edits.Source.WaveFormat.SampleRate;
        // A field that still holds the text SyncSelection wrote keeps its exact frame; when neither
        // field changed, the selection and playback stay as they are.
        bool keepFirst = start.Text == ((decimal)wave.SelectionStart / rate).ToString("0.000");
        bool keepLast = end.Text == ((decimal)wave.SelectionEnd / rate).ToString("0.000");
        if (keepFirst && keepLast) return;
        StopPlayback();
        // Seconds are rounded to the nearest frame; for example, 1.5 s at 44100 Hz gives frame
        // 66150.
        wave.SelectRange(keepFirst ? wave.SelectionStart : (long)decimal.Round(first * rate),
            keepLast ? wave.SelectionEnd : (long)decimal.Round(last * rate), false);
        wave.RevealSelection();
        cursor = wave.SelectionStart;
        SyncSelection();
        UpdatePosition();
    }

    private void UpdateFileInfo()
    {
        if (edits is null) return;
        var format = edits.Source.WaveFormat;
        // Any channel count other than 1 is labelled stereo.
        fileInfo.Text = Path.GetFileName(edits.Source.OriginalPath) + "\n" + WaveformView.EditorTime((double)edits.FrameCount / format.SampleRate) + " · " + format.SampleRate + " Гц · " + (format.Channels == 1 ? "моно" : "стерео");
        Title = "AudioScreen — редактор трека" + (dirty ? " · есть изменения" : "");
    }
    /// <summary>
    /// Resumes a paused preview and ignores a request while already playing. Otherwise it builds a
    /// new stream over the selection, or from the cursor to the end, and plays it through a new
    /// WasapiOut.
    /// </summary>
    private void Play()
    {
        if (edits is null || IsBusy) return;
        try
        {
            if (player?.PlaybackState == PlaybackState.Paused) { player.Play(); UpdateControls(); return; }
            if (player?.PlaybackState == PlaybackState.Playing) return;
            var from = selectionOnly.IsChecked == true ? wave.SelectionStart : cursor;
            var to = selectionOnly.IsChecked == true ? wave.SelectionEnd : edits.FrameCount;
            // When the cursor is at the end of the track, playback restarts from frame 0. In
            // selection-only mode the same start is chosen again, so an empty selection falls
            // through to the message below.
            if (from >= to) from = selectionOnly.IsChecked == true ? wave.SelectionStart : 0;
            if (from >= to) { SetStatus("Сначала выделите участок для прослушивания.", true); return; }
            StopPlayback();
            previewBase = from;
            cursor = from;
            var stream = new EditedTrackStream(edits.Source, edits.SnapshotRange(from, to));
            playingStream = stream;
            var output = new WasapiOut();
            player = output;
            // The stop event is marshalled to the UI thread. The `player == output` check ignores
            // events from a player that StopPlayback has already replaced or cleared. At a natural
            // end, the cursor moves to the stream's end in frames; for example, 192000 bytes with
            // a BlockAlign of 4 is 48000 frames after previewBase.
            output.PlaybackStopped += (_, e) => Dispatcher.BeginInvoke(() => { if (!IsClosed && player == output) { if (e.Exception is null) cursor = Math.Min(edits.FrameCount, previewBase + stream.Length / stream.WaveFormat.BlockAlign); StopPlayback(); UpdatePosition(); if (e.Exception is not null) SetStatus("Прослушивание прервано: " + e.Exception.Message, true); } });
            output.Init(stream);
            output.Play();
            UpdateControls();
        }
        catch (Exception ex) { StopPlayback(); SetStatus("Не удалось включить звук: " + ex.Message, true); }
    }

    private void StopPlayback()
    {
        var active = player;
        // `player` is cleared before Stop, so the PlaybackStopped handler sees a different player
        // and does nothing for a stop started here.
        player = null;
        try { active?.Stop(); }
        catch (Exception ex) { if (!IsClosed) SetStatus("Ошибка остановки звука: " + ex.Message, true); }
        finally
        {
            // The nested finally blocks dispose the output and the stream even if Stop or Dispose
            // throws. Errors are shown only while the window is open.
            try { active?.Dispose(); }
            catch (Exception ex) { if (!IsClosed) SetStatus("Ошибка отключения звука: " + ex.Message, true); }
            finally { playingStream?.Dispose(); playingStream = null; }
        }
        if (!IsClosed) UpdateControls();
    }

    private void UpdatePlaybackPosition()
    {
        if (edits is null || player?.PlaybackState != PlaybackState.Playing) return;
        try
        {
            // The output format may differ from the source format, so the byte position is first
            // turned into seconds. For example, 1764000 bytes at 176400 bytes per second is 10 s,
            // which is 441000 source frames at 44100 Hz, added to previewBase.
            var seconds = player.GetPosition() / (double)player.OutputWaveFormat.AverageBytesPerSecond;
            cursor = Math.Min(edits.FrameCount, previewBase + (long)(seconds * edits.Source.WaveFormat.SampleRate));
            UpdatePosition();
        }
        catch (Exception ex) { StopPlayback(); SetStatus("Ошибка прослушивания: " + ex.Message, true); }
    }

    private void UpdatePosition()
    {
        if (edits is null) return;
        wave.Playhead = cursor;
        wave.InvalidateVisual();
        syncingPosition = true;
        // Written in thousandths, matching the slider handler, while syncingPosition is set so the
        // handler does not stop playback. A zero-length track shows 0 instead of dividing by zero.
        position.Value = edits.FrameCount == 0 ? 0 : Math.Clamp(cursor * 1000.0 / edits.FrameCount, 0, 1000);
        syncingPosition = false;
        timeInfo.Text = WaveformView.EditorTime((double)cursor / edits.Source.WaveFormat.SampleRate) + " / " + WaveformView.EditorTime((double)edits.FrameCount / edits.Source.WaveFormat.SampleRate);
    }

    private async Task SaveAsync()
    {
        if (edits is null || IsBusy) return;
        // Uses the same index mapping as SaveFormatChoice; any index other than 3 or 4 saves as
        // MP3.
        var format = quality.SelectedIndex switch { 3 => "FLAC", 4 => "WAV", _ => "MP3" };
        var bitrate = quality.SelectedIndex == 0 ? 128 : quality.SelectedIndex == 2 ? 320 : 192;
        var extension = "." + format.ToLowerInvariant();
        var dialog = new Microsoft.Win32.SaveFileDialog {
            Title = "Сохранить результат в новый файл",
            Filter = format + "|*" + extension,
            DefaultExt = extension[1..],
            AddExtension = true,
            OverwritePrompt = true,
            RestoreDirectory = true,
            InitialDirectory = Path.GetDirectoryName(edits.Source.OriginalPath),
            FileName = Path.GetFileNameWithoutExtension(edits.Source.OriginalPath) + " — изменено" + extension
        };
        if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
        await ExportAsync(dialog.FileName, format, bitrate);
    }

    /// <summary>
    /// An index of -1 means nothing is selected, so nothing is stored. The bitrate is stored only
    /// for MP3 entries, so the last MP3 bitrate survives choosing FLAC or WAV. A failed save keeps
    /// the choice only for this session.
    /// </summary>
    private void SaveFormatChoice(object sender, SelectionChangedEventArgs e)
    {
        if (quality.SelectedIndex < 0) return;
        settings.EditorFormat = quality.SelectedIndex switch { 3 => "FLAC", 4 => "WAV", _ => "MP3" };
        if (quality.SelectedIndex < 3)
            settings.EditorBitrate = quality.SelectedIndex == 0 ? 128 : (quality.SelectedIndex == 2 ? 320 : 192);
        try { settings.Save(); }
        catch (Exception ex) { SetStatus("Формат выбран. Запомнить его после выхода не удалось: " + ex.Message, true); }
    }

    private async Task ExportAsync(string path, string format, int bitrate)
    {
        if (edits is null || IsBusy) return;
        // Refuses any path that IsOriginalPath matches, so the source file is never written over.
        if (edits.IsOriginalPath(path)) { SetStatus("Выберите другое имя. Исходные файлы сохраняются целыми.", true); return; }
        StopPlayback();
        operation = new();
        progress.Value = 0;
        UpdateControls();
        SetStatus("Сохранение " + format + "…");
        try
        {
            var source = edits.Source;
            var segments = edits.Snapshot();
            var token = operation.Token;
            var reporter = Progress();
            await Task.Run(() => TrackExport.Save(source, segments, path, format, bitrate, true, token, reporter));
            // The edit entry points return while IsBusy, so this snapshot matches the segments
            // written above and becomes the new saved baseline.
            savedSegments = edits.Snapshot();
            dirty = false;
            UpdateFileInfo();
            SetStatus("Сохранено: " + path);
        }
        catch (OperationCanceledException) { SetStatus("Сохранение отменено. Исходный файл цел."); }
        catch (Exception ex) { SetStatus("Не удалось сохранить файл: " + ex.GetBaseException().Message, true); }
        finally { EndOperation(); }
    }

    private void UpdateControls()
    {
        var ready = edits is not null;
        var idle = ready && !IsBusy;
        open.IsEnabled = !IsBusy;
        wave.IsEnabled = start.IsEnabled = end.IsEnabled = all.IsEnabled = quality.IsEnabled = save.IsEnabled = selectionOnly.IsEnabled = position.IsEnabled = idle;
        var hasSelection = idle && wave.SelectionEnd > wave.SelectionStart;
        // `wholeTrack` uses `edits!` only after `ready` is true. Keep and Remove are disabled when
        // the selection spans the whole track; for example, selecting frames 0 to 441000 of a
        // 441000-frame track disables both.
        var wholeTrack = ready && wave.SelectionEnd - wave.SelectionStart == edits!.FrameCount;
        keep.IsEnabled = remove.IsEnabled = hasSelection && !wholeTrack;
        undo.IsEnabled = idle && edits.CanUndo;
        redo.IsEnabled = idle && edits.CanRedo;
        // The undo button shows how many steps are available, for example "↶ Отменить (3)".
        undo.Content = "↶ Отменить" + (edits?.CanUndo == true ? $" ({edits.UndoCount})" : "");
        copy.IsEnabled = cut.IsEnabled = normalize.IsEnabled = fadeOut.IsEnabled = fadeIn.IsEnabled = hasSelection;
        paste.IsEnabled = idle && edits.ClipboardFrames > 0;
        append.IsEnabled = idle;
        save.IsEnabled = idle && edits.FrameCount > 0;
        play.IsEnabled = idle && edits.FrameCount > 0 && player?.PlaybackState != PlaybackState.Playing;
        pause.IsEnabled = idle && player?.PlaybackState == PlaybackState.Playing;
        stop.IsEnabled = idle && player is not null;
        cancel.IsEnabled = IsBusy; cancel.Visibility = IsBusy ? Visibility.Visible : Visibility.Collapsed;
        UpdateZoom();
    }

    /// <summary>
    /// Returns true without asking when nothing is unsaved. The dialog's default answer is No, so
    /// pressing Enter keeps the changes.
    /// </summary>
    private bool ConfirmDiscard() => !dirty || System.Windows.MessageBox.Show(this, "Есть несохранённые изменения. Продолжить без их сохранения?", "Редактор AudioScreen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing during an operation cancels it and postpones the close; EndOperation closes the
        // window once the work has stopped.
        if (IsBusy) { operation!.Cancel(); closeAfterOperation = true; e.Cancel = true; SetStatus("Операция отменяется. Затем редактор закроется."); return; }
        if (!ConfirmDiscard()) e.Cancel = true;
    }

    private void SetStatus(string text, bool error = false)
    {
        status.Text = text;
        // A resource reference is used, so the colour follows later changes to the AppError or
        // AppMuted resource.
        status.SetResourceReference(TextBlock.ForegroundProperty, error ? "AppError" : "AppMuted");
    }

    /// <summary>
    /// Tries the current culture first and then the invariant culture, so under a Russian culture
    /// both "1,5" and "1.5" parse as 1.5 seconds.
    /// </summary>
    internal static bool TryParseNumber(string text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
        decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
