/*
 * Runs the recorder's main window, tray icon and global hotkeys, and takes one recording session
 * from start to saved file. Buttons, tray menu items and hotkey messages all lead into
 * ToggleRecordingAsync, TogglePause and QuitAsync. These share the recorder, busy, quitting and
 * exitRequested state, and UpdateControls and UpdateHotkeyStatus rebuild the visible state from it
 * after each change. Hotkeys can be registered only after SourceInitialized supplies a window
 * handle, and they are released while a shortcut field has focus and on exit. Settings are loaded
 * once in the constructor and written back by SaveSettings after each change, while downloaded
 * updates are installed on quit.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Shapes;
using MaterialDesignThemes.Wpf;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace AudioScreen;

internal partial class MainWindow : Window
{
    /// <summary>
    /// Single settings instance for the window's lifetime; it is changed in place, persisted by
    /// SaveSettings and also handed to each new EditorWindow.
    /// </summary>
    readonly AppSettings settings;
    readonly Drawing.Icon appIcon;
    readonly Forms.NotifyIcon tray;
    readonly Forms.ContextMenuStrip trayMenu;
    readonly Forms.ToolStripMenuItem trayRecord = new("Начать запись");
    readonly Forms.ToolStripMenuItem trayPause = new("Пауза") { Enabled = false };
    readonly Forms.ToolStripMenuItem trayHotkeyStatus = new("Подключение горячих клавиш…") { Enabled = false };
    /// <summary>
    /// Ticks every 100 ms to refresh the elapsed time and level meter; UpdateRecordingDisplay
    /// returns at once when there is no recorder.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer update = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Created in SourceInitialized with ids 1, 3 and 5 once a window handle exists; they stay null
    /// before that, which is why ApplyHotkey and RefreshGlobalHotkeys check for null.
    /// </summary>
    GlobalHotkey? windowHotkey, recordingHotkey, pauseHotkey;
    System.Windows.Interop.HwndSource? nativeSource;
    /// <summary>
    /// Hold what the user typed into each shortcut field; ApplyHotkey copies a value into settings
    /// only after validation and a successful registration.
    /// </summary>
    Forms.Keys pendingHotkey, pendingRecordingHotkey, pendingPauseHotkey;
    AudioRecorder? recorder;
    /// <summary>
    /// Task of WatchRecordingAsync for the current recorder; StopRecordingAsync awaits it so the
    /// result is shown before busy is cleared.
    /// </summary>
    Task? watching;
    /// <summary>
    /// busy covers an in-progress start or stop, quitting marks a committed exit, allowClose lets
    /// OnClosing pass, exitRequested defers a quit until busy ends, refreshingSources mutes saves
    /// during a list rebuild, and sourcesLoaded keeps DeviceIds from being overwritten before the
    /// first load.
    /// </summary>
    bool busy, quitting, allowClose, exitRequested, shownTrayTip, refreshingSources, sourcesLoaded;
    string? lastRecording;
    EditorWindow? editor;
    readonly System.Windows.Threading.DispatcherTimer updateCheckTimer = new() { Interval = TimeSpan.FromHours(6) };
    /// <summary>
    /// Cancellation source of the running update check, so turning automatic updates off or closing
    /// the window can cancel it.
    /// </summary>
    CancellationTokenSource? updateDownload;
    DownloadedUpdate? pendingUpdate;
    /// <summary>
    /// True only during the install-and-restart click, so QuitAsync installs even with automatic
    /// updates off and can undo the quit if installation fails.
    /// </summary>
    bool checkingUpdate, updateAndRestart;

    public MainWindow(Drawing.Icon icon)
    {
        // Load reports a non-fatal problem through warning; the closure keeps it until
        // SourceInitialized shows it in the status line.
        settings = AppSettings.Load(out var warning);
        AppAppearance.Apply(settings.ThemeMode, settings.AccentColor);
        appIcon = icon;
        InitializeComponent();
        Icon = Program.WindowIcon(icon);
        automaticUpdates.IsChecked = settings.AutomaticUpdates;
        updateInfo.Text = "Версия " + ApplicationUpdates.VersionLabel;
        automaticUpdates.Click += async (_, _) =>
        {
            settings.AutomaticUpdates = automaticUpdates.IsChecked == true;
            SaveSettings();
            // Switching on checks immediately; switching off cancels a running check or download
            // through updateDownload.
            if (settings.AutomaticUpdates) await CheckForUpdatesAsync();
            else { updateDownload?.Cancel(); updateInfo.Text = "Автообновление выключено"; }
        };
        checkUpdates.Click += async (_, _) =>
        {
            // The button has two roles: without a downloaded update it checks; once pendingUpdate
            // is set and its caption changed, it quits and installs. A running recording or busy
            // operation blocks installation.
            if (pendingUpdate == null) { await CheckForUpdatesAsync(); return; }
            if (recorder != null || busy) { updateInfo.Text = "Сначала завершите запись"; return; }
            // The finally block limits the flag to this one QuitAsync call, whether it finished,
            // returned early or threw.
            updateAndRestart = true; try { await QuitAsync(); }
            finally { updateAndRestart = false; }
        };
        updateCheckTimer.Tick += async (_, _) => { if (settings.AutomaticUpdates) await CheckForUpdatesAsync(); };
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Keeps the window at least 32 px smaller than the work area on small screens.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 32);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 32);
        // Index map: 0 is MP3 128, 1 is MP3 192 and also any unlisted bitrate, 2 is MP3 320, 3
        // FLAC, 4 WAV. SaveSettings maps back, so a stored MP3 at 256 shows as index 1 and is
        // saved as 192.
        quality.SelectedIndex = settings.RecordingFormat == "FLAC" ? 3 : settings.RecordingFormat == "WAV" ? 4 : settings.Bitrate == 128 ? 0 : settings.Bitrate == 320 ? 2 : 1;
        folder.Text = settings.OutputFolder;
        themeMode.SelectedIndex = settings.ThemeMode == "Dark" ? 1 : 0;
        BuildAccentChoices();
        // Subscribed after the initial SelectedIndex is set, so loading the saved theme does not
        // fire a save.
        themeMode.SelectionChanged += ThemeModeChanged;
        pendingHotkey = settings.Hotkey;
        pendingRecordingHotkey = settings.RecordingHotkey;
        pendingPauseHotkey = settings.PauseHotkey;
        hotkeyBox.Text = ShortcutKeys.Describe(pendingHotkey);
        recordingHotkeyBox.Text = ShortcutKeys.Describe(pendingRecordingHotkey);
        pauseHotkeyBox.Text = ShortcutKeys.Describe(pendingPauseHotkey);

        // Built before the NotifyIcon; the disabled first item serves as a status line that
        // UpdateHotkeyStatus rewrites.
        trayMenu = new();
        trayMenu.Items.Add(trayHotkeyStatus);
        trayMenu.Items.Add(new Forms.ToolStripSeparator());
        trayMenu.Items.Add("Открыть AudioScreen", null, (_, _) => ShowRecorder());
        trayMenu.Items.Add("Редактор трека…", null, (_, _) => OpenEditor());
        trayMenu.Items.Add(trayRecord);
        trayMenu.Items.Add(trayPause);
        trayMenu.Items.Add("Открыть папку записей", null, (_, _) => OpenRecordings());
        trayMenu.Items.Add(new Forms.ToolStripSeparator());
        trayMenu.Items.Add("Выход", null, async (_, _) => await QuitAsync());
        tray = new()
        {
            Icon = icon,
            Text = "AudioScreen — запись звука",
            ContextMenuStrip = trayMenu
        };
        tray.DoubleClick += (_, _) => ShowRecorder();
        // A balloon click reveals the last saved file, or opens the window when nothing has been
        // saved.
        tray.BalloonTipClicked += (_, _) => { if (lastRecording != null) RevealFile(lastRecording); else ShowRecorder(); };
        trayRecord.Click += async (_, _) => await ToggleRecordingAsync();
        trayPause.Click += (_, _) => TogglePause();
        quality.SelectionChanged += (_, _) => SaveSettings();
        // RefreshSources clears and refills the list, raising selection events; without this guard
        // a half-rebuilt selection would be saved.
        sources.SelectionChanged += (_, _) => { if (!refreshingSources) SaveSettings(); };
        foreach (var field in new[] { hotkeyBox, recordingHotkeyBox, pauseHotkeyBox })
        {
            field.ToolTip = "Нажмите одну клавишу или сочетание. Кнопка ✓ сохраняет назначение.";
            field.PreviewKeyDown += CaptureHotkey;
            // Focusing a field makes CapturingHotkey true, so the refresh releases all
            // registrations and the pressed combination reaches the field instead of triggering an
            // action.
            field.GotKeyboardFocus += (_, _) => { field.SelectAll(); RefreshGlobalHotkeys(); };
            // Deferred to Background priority so it runs after focus has settled and
            // IsKeyboardFocusWithin reflects the new target.
            field.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(new Action(RefreshGlobalHotkeys), System.Windows.Threading.DispatcherPriority.Background);
        }
        // CapturingHotkey depends on IsActive, so activation and deactivation both re-evaluate
        // registrations.
        Activated += (_, _) => RefreshGlobalHotkeys();
        Deactivated += (_, _) => RefreshGlobalHotkeys();
        // Minimising hides to the tray instead, except during an exit.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized && !quitting) HideToTray(); };
        // First moment a native handle exists: the message hook is attached and the hotkey
        // wrappers are bound to this handle before any registration.
        SourceInitialized += (_, _) =>
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            AppAppearance.ApplyTitleBar(this);
            nativeSource = System.Windows.Interop.HwndSource.FromHwnd(handle);
            nativeSource.AddHook(WindowMessage);
            windowHotkey = new GlobalHotkey(handle, 1);
            recordingHotkey = new GlobalHotkey(handle, 3);
            pauseHotkey = new GlobalHotkey(handle, 5);
            tray.Visible = true;
            RefreshSources();
            RefreshGlobalHotkeys();
            if (warning != null) SetStatus(warning, true);
            updateCheckTimer.Start();
            // The first check runs without awaiting; the six-hour timer started above handles
            // later checks.
            if (settings.AutomaticUpdates) _ = CheckForUpdatesAsync();
        };
        update.Tick += (_, _) => UpdateRecordingDisplay();
        update.Start();
        UpdateControls();
        Closing += OnClosing;
        // Final teardown: stops timers and pending downloads, frees hotkey registrations and
        // removes the tray icon and its menu.
        Closed += (_, _) =>
        {
            updateCheckTimer.Stop();
            updateDownload?.Cancel();
            update.Stop();
            ReleaseHotkeys();
            nativeSource?.RemoveHook(WindowMessage);
            tray.Visible = false;
            tray.Dispose();
            trayMenu.Dispose();
        };
    }

    void ThemeModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 1 means Dark; any other index is stored as Light.
        settings.ThemeMode = themeMode.SelectedIndex == 1 ? "Dark" : "Light";
        AppAppearance.Apply(settings.ThemeMode, settings.AccentColor);
        SaveSettings();
    }

    /// <summary>
    /// Creates one round swatch button per palette; Tag carries the palette id that
    /// UpdateAccentSelection compares with settings.AccentColor.
    /// </summary>
    void BuildAccentChoices()
    {
        foreach (var palette in AppAppearance.Palettes)
        {
            var button = new Button { Width = 30, Height = 30, MinHeight = 30, MinWidth = 30, Margin = new(0, 0, 4, 4) };
            button.Padding = new(0);
            button.Style = (Style)FindResource("MaterialDesignIconButton");
            button.Tag = palette.Id;
            button.Content = new Border
            {
                CornerRadius = new(15), BorderThickness = new(2), Padding = new(3),
                Child = new Ellipse { Width = 18, Height = 18, Fill = new SolidColorBrush(AppAppearance.Parse(palette.Light)) }
            };
            AutomationProperties.SetName(button, palette.Name);
            button.Click += (_, _) =>
            {
                settings.AccentColor = palette.Id;
                AppAppearance.Apply(settings.ThemeMode, settings.AccentColor);
                UpdateAccentSelection();
                SaveSettings();
            };
            accentChoices.Children.Add(button);
        }
        UpdateAccentSelection();
    }

    void UpdateAccentSelection()
    {
        foreach (Button button in accentChoices.Children)
        {
            var selected = (string?)button.Tag == settings.AccentColor;
            var border = (Border)button.Content;
            // A resource reference rather than a fixed brush, so the selection ring follows later
            // theme and accent changes.
            if (selected) border.SetResourceReference(Border.BorderBrushProperty, "AppAccent");
            else border.BorderBrush = Brushes.Transparent;
            // Every Tag was taken from Palettes in BuildAccentChoices, so First finds a match.
            var name = AppAppearance.Palettes.First(p => p.Id == (string?)button.Tag).Name;
            button.ToolTip = name + (selected ? " — выбран" : "");
            AutomationProperties.SetHelpText(button, selected ? "Выбран основной цвет" : "Выбрать основной цвет");
        }
    }

    void RefreshSources()
    {
        refreshingSources = true;
        try
        {
            // Ids of the current selection are captured before Clear so the selection survives the
            // rebuild.
            var selected = sources.SelectedItems.Cast<AudioSource>().Select(s => s.Id).ToHashSet();
            var firstLoad = !sourcesLoaded;
            // On the first load the saved ids are merged in; if no selection was ever saved, the
            // system default device is preselected instead.
            if (firstLoad) selected.UnionWith(settings.DeviceIds);
            var (items, defaultId) = AudioDevices.Enumerate();
            sources.Items.Clear();
            foreach (var item in items)
            {
                sources.Items.Add(item);
                if (selected.Contains(item.Id) || (firstLoad && !settings.HasSavedSelection && item.Id == defaultId)) sources.SelectedItems.Add(item);
            }
            sourcesLoaded = true;
            // Example: saved ids {A, B} but enumeration returns only A; A is reselected and this
            // warning reports the missing device.
            if (items.Count == 0) SetStatus("Источники звука не найдены. Подключите устройство и нажмите «Обновить».", true);
            else if (selected.Except(items.Select(i => i.Id)).Any()) SetStatus("Часть устройств отключена. Проверьте выбор перед записью.", true);
        }
        catch (Exception ex) { SetStatus("Не удалось получить список устройств: " + ex.Message, true); }
        finally { refreshingSources = false; }
    }

    void CaptureHotkey(object sender, KeyEventArgs e)
    {
        // Tab passes through so keyboard navigation out of the field still works.
        if (e.Key == Key.Tab) return;
        // With Alt held WPF reports Key.System and keeps the real key in SystemKey. The
        // virtual-key code becomes a Keys value and modifiers are ORed in, so Ctrl+Shift+R becomes
        // R | Control | Shift.
        var key = (Forms.Keys)System.Windows.Input.KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) key |= Forms.Keys.Alt;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) key |= Forms.Keys.Control;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) key |= Forms.Keys.Shift;
        // Marked handled before validation, so even rejected keys never type text into the box.
        e.Handled = true;
        if (!ShortcutKeys.IsValid(key)) return;
        var field = (TextBox)sender;
        if (field == pauseHotkeyBox) pendingPauseHotkey = key;
        else if (field == recordingHotkeyBox) pendingRecordingHotkey = key;
        else pendingHotkey = key;
        field.Text = ShortcutKeys.Describe(key);
    }

    /// <summary>
    /// action selects 0 for the window, 1 for recording and 2 for pause, matching the order of the
    /// others array.
    /// </summary>
    void ApplyHotkey(int action)
    {
        var value = action == 0 ? pendingHotkey : action == 1 ? pendingRecordingHotkey : pendingPauseHotkey;
        var others = new[] { settings.Hotkey, settings.RecordingHotkey, settings.PauseHotkey };
        if (!ShortcutKeys.IsValid(value)) { SetStatus("Выберите одну клавишу или сочетание.", true); return; }
        // Compares against the saved keys of the other two actions by skipping its own index; for
        // action 1, a value equal to settings.Hotkey is rejected.
        if (others.Where((_, index) => index != action).Contains(value)) { SetStatus("Для разных действий нужны разные клавиши.", true); return; }
        var hotkey = action == 0 ? windowHotkey : action == 1 ? recordingHotkey : pauseHotkey;
        // Registration is attempted before settings change; on refusal settings keep the previous
        // key.
        if (hotkey == null || !hotkey.Set(value))
        {
            SetStatus("Windows не разрешила назначение. Прежняя клавиша сохранена. Выберите другую.", true);
            return;
        }
        if (action == 0) settings.Hotkey = value;
        else if (action == 1) settings.RecordingHotkey = value;
        else settings.PauseHotkey = value;
        // Re-registers all three keys from settings and refreshes the shortcut caption shown on
        // the record button.
        RefreshGlobalHotkeys();
        UpdateControls();
        if (SaveSettings()) SetStatus("Клавиша сохранена: " + ShortcutKeys.Describe(value));
    }

    /// <summary>
    /// Copies the current UI state into settings before writing, so each caller persists
    /// everything, not only its own change.
    /// </summary>
    bool SaveSettings()
    {
        settings.RecordingFormat = quality.SelectedIndex == 3 ? "FLAC" : quality.SelectedIndex == 4 ? "WAV" : "MP3";
        // Bitrate is written only for MP3 choices; choosing FLAC or WAV keeps the last MP3 bitrate
        // stored.
        if (quality.SelectedIndex < 3) settings.Bitrate = quality.SelectedIndex == 0 ? 128 : quality.SelectedIndex == 2 ? 320 : 192;
        // Before the first device load the list is empty, so saved DeviceIds are left untouched.
        if (sourcesLoaded) { settings.DeviceIds = sources.SelectedItems.Cast<AudioSource>().Select(s => s.Id).ToList(); settings.HasSavedSelection = true; }
        // Returns false on failure; the changed settings still apply in memory for this run.
        try { settings.Save(); return true; }
        catch (Exception ex) { SetStatus("Настройки действуют до выхода. Сохранить их не удалось: " + ex.Message, true); return false; }
    }

    async Task ToggleRecordingAsync()
    {
        // busy blocks a second start or stop while the previous one is still awaiting.
        if (busy || quitting) return;
        if (recorder != null) { await StopRecordingAsync(); return; }
        var devices = sources.SelectedItems.Cast<AudioSource>().ToList();
        if (devices.Count == 0) { ShowRecorder(); SetStatus("Отметьте хотя бы один источник звука.", true); return; }
        if (IsVisible && IsActive) record.Focus();
        SaveSettings();
        busy = true;
        UpdateControls();
        SetStatus("Подключение источников звука…");
        try
        {
            // Device list, folder, bitrate and format are fixed at this moment; on an exception
            // recorder stays null and the window is shown with the error.
            recorder = await AudioRecorder.StartAsync(devices, settings.OutputFolder, settings.Bitrate, settings.RecordingFormat);
            state.Text = "● Идёт запись";
            state.SetResourceReference(TextBlock.ForegroundProperty, "AppError");
            UpdateHotkeyStatus();
            SetStatus("Звук записывается. Нажмите «Стоп», чтобы остановить и сохранить файл.");
            if (!IsVisible) tray.ShowBalloonTip(3000, "AudioScreen — запись началась", "Открыть окно: " + ShortcutKeys.Describe(settings.Hotkey), Forms.ToolTipIcon.Info);
            // Not awaited here; the watcher handles completion whenever the recording ends,
            // whether stopped or failed.
            watching = WatchRecordingAsync(recorder);
        }
        catch (Exception ex)
        {
            ShowRecorder();
            SetStatus("Не удалось начать запись: " + ex.GetBaseException().Message + " Проверьте подключение и доступ к микрофону в Windows.", true);
        }
        finally
        {
            busy = false;
            UpdateControls();
            // A quit requested while busy was deferred through exitRequested and runs here once
            // busy is cleared.
            if (exitRequested) { exitRequested = false; await QuitAsync(); }
        }
    }

    async Task StopRecordingAsync()
    {
        if (recorder == null) return;
        busy = true;
        state.Text = "Сохранение записи…";
        UpdateControls();
        // Stop only signals; the file is finished through Completion, which the watcher awaits.
        recorder.Stop();
        // Waiting for the watcher ensures recorder is null and the result is shown before the
        // controls are re-enabled.
        if (watching != null) await watching;
        busy = false;
        UpdateControls();
        if (exitRequested) { exitRequested = false; await QuitAsync(); }
    }

    void TogglePause()
    {
        // Also ignored once Completion has finished but the watcher has not yet cleared recorder.
        if (busy || quitting || recorder == null || recorder.Completion.IsCompleted) return;
        recorder.TogglePause();
        var paused = recorder.IsPaused;
        state.Text = paused ? "Ⅱ Пауза" : "● Идёт запись";
        state.SetResourceReference(TextBlock.ForegroundProperty, paused ? "AppWarning" : "AppError");
        SetStatus(paused ? "Запись на паузе. Нажмите «Продолжить» или свою клавишу паузы." : "Запись продолжается в тот же файл.");
        UpdateHotkeyStatus();
        UpdateControls();
        UpdateRecordingDisplay();
    }

    /// <summary>
    /// The result has three outcomes: saved cleanly, saved in part with an error, or not saved,
    /// possibly with a recovery path to an unfinished file.
    /// </summary>
    async Task WatchRecordingAsync(AudioRecorder active)
    {
        var result = await active.Completion;
        // The final elapsed time is read before the recorder reference is dropped.
        timer.Text = FormatTime(active.Elapsed);
        recorder = null;
        level.Value = 0;
        state.Text = result.Error == null ? "Запись сохранена" : "Запись прервана";
        state.SetResourceReference(TextBlock.ForegroundProperty, result.Error == null ? "AppAccent" : "AppError");
        lastRecording = result.SavedPath;
        UpdateHotkeyStatus();
        if (result.SavedPath != null)
        {
            SetStatus((result.Error == null ? "Сохранено: " : "Сохранена доступная часть: ") + result.SavedPath + (result.Error == null ? "" : "\n" + result.Error), result.Error != null);
            tray.ShowBalloonTip(4000, "AudioScreen — запись сохранена", System.IO.Path.GetFileName(result.SavedPath), result.Error == null ? Forms.ToolTipIcon.Info : Forms.ToolTipIcon.Warning);
        }
        else
        {
            SetStatus("Не удалось сохранить запись: " + result.Error + (result.RecoveryPath == null ? "" : "\nНезавершённый файл: " + result.RecoveryPath), true);
            ShowRecorder();
        }
        UpdateControls();
    }

    void UpdateControls()
    {
        // Settings controls unlock only when idle; the record button stays enabled during
        // recording because it then acts as stop.
        var idle = recorder == null && !busy && !quitting;
        sources.IsEnabled = refresh.IsEnabled = quality.IsEnabled = browse.IsEnabled = idle;
        record.IsEnabled = trayRecord.Enabled = !busy && !quitting;
        pause.IsEnabled = stop.IsEnabled = trayPause.Enabled = recorder != null && !busy && !quitting;
        pause.Content = recorder?.IsPaused == true ? "▶ Продолжить" : "Ⅱ Пауза";
        trayPause.Text = recorder?.IsPaused == true ? "Продолжить" : "Пауза";
        recordCaption.Text = busy ? "Подождите…" : recorder == null ? "Начать запись" : "Остановить и сохранить";
        recordGlyph.Kind = recorder == null ? PackIconKind.Microphone : PackIconKind.StopCircle;
        record.SetResourceReference(Control.BackgroundProperty, recorder == null ? "AppAccent" : "AppError");
        recordShortcut.Text = ShortcutKeys.Describe(settings.RecordingHotkey);
        trayRecord.Text = recorder == null ? "Начать запись" : "Остановить и сохранить";
    }

    void UpdateRecordingDisplay()
    {
        if (recorder == null) return;
        timer.Text = FormatTime(recorder.Elapsed);
        // Peak is scaled by 1000 and clamped to 0–1000, so a peak of 0.42 gives 420; during pause
        // the meter is forced to 0.
        level.Value = recorder.IsPaused ? 0 : Math.Clamp((int)(recorder.Peak * 1000), 0, 1000);
    }

    /// <summary>
    /// TotalHours is truncated rather than using Hours, so long sessions do not wrap: 1 day 1 h 2
    /// min 3 s shows as 25:02:03.
    /// </summary>
    static string FormatTime(TimeSpan value) => $"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00}";

    void SetStatus(string text, bool error = false)
    {
        status.Text = text;
        status.SetResourceReference(TextBlock.ForegroundProperty, error ? "AppError" : "AppMuted");
    }

    void ChooseFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Папка для записей", InitialDirectory = settings.OutputFolder };
        if (dialog.ShowDialog(this) != true) return;
        settings.OutputFolder = dialog.FolderName;
        folder.Text = dialog.FolderName;
        SaveSettings();
    }

    void OpenRecordings()
    {
        // The folder is created first so opening it in the shell works even before the first
        // recording.
        try { Directory.CreateDirectory(settings.OutputFolder); Process.Start(new ProcessStartInfo(settings.OutputFolder) { UseShellExecute = true }); }
        catch (Exception ex) { SetStatus("Не удалось открыть папку: " + ex.Message, true); }
    }

    void RevealFile(string path)
    {
        // Explorer's /select switch opens the containing folder with the file highlighted; the
        // path is quoted for spaces.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
        catch (Exception ex) { SetStatus("Не удалось показать файл: " + ex.Message, true); ShowRecorder(); }
    }

    void ShowRecorder()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Setting and clearing Topmost lifts the window above others without leaving it pinned.
        Topmost = true;
        Topmost = false;
    }

    void OpenEditor()
    {
        // An open editor is reused; a closed or absent one is replaced by a new editor given the
        // last saved recording.
        if (editor == null || editor.IsClosed) editor = new EditorWindow(appIcon, settings, lastRecording);
        editor.Show();
        if (editor.WindowState == WindowState.Minimized) editor.WindowState = WindowState.Normal;
        editor.Activate();
    }

    void HideToTray()
    {
        Hide();
        RefreshGlobalHotkeys();
        // The tray tip appears only once per run.
        if (shownTrayTip) return;
        shownTrayTip = true;
        tray.ShowBalloonTip(3000, "AudioScreen запущен — горячие клавиши работают", $"Открыть окно: {ShortcutKeys.Describe(settings.Hotkey)} или двойной щелчок по значку AudioScreen. «Выход» освобождает клавиши.", Forms.ToolTipIcon.Info);
    }

    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose) return;
        // A title-bar close is cancelled and routed through QuitAsync, which sets allowClose and
        // calls Close again; BeginInvoke moves the quit out of the Closing handler.
        e.Cancel = true;
        Dispatcher.BeginInvoke(async () => await QuitAsync());
    }

    async Task QuitAsync()
    {
        if (quitting) return;
        // The editor may refuse to close; if it stays open the quit is abandoned.
        if (editor is { IsClosed: false })
        {
            if (editor.IsBusy) { editor.Activate(); SetStatus("Дождитесь завершения операции редактора или отмените её.", false); return; }
            editor.Close();
            if (!editor.IsClosed) return;
        }
        // A start or stop in progress defers the quit; ToggleRecordingAsync or StopRecordingAsync
        // resume it through exitRequested.
        if (busy) { exitRequested = true; SetStatus("После текущей операции AudioScreen закроется и освободит клавиши."); return; }
        quitting = true;
        ReleaseHotkeys();
        UpdateHotkeyStatus();
        UpdateControls();
        // Returns at once with no recorder; otherwise it stops and waits for the file to be saved.
        await StopRecordingAsync();
        SaveSettings();
        // Installs when automatic updates are on or when the user asked to install and restart.
        if (pendingUpdate != null && (settings.AutomaticUpdates || updateAndRestart))
        {
            try { ApplicationUpdates.StartInstallation(pendingUpdate, updateAndRestart); }
            catch (Exception ex)
            {
                // Only an explicit install-and-restart undoes the quit and restores hotkeys; a
                // failed automatic install is ignored and the app closes normally.
                if (updateAndRestart)
                {
                    quitting = false;
                    RefreshGlobalHotkeys();
                    UpdateControls();
                    updateInfo.Text = "Установка не началась";
                    updateInfo.ToolTip = ex.Message;
                    return;
                }
            }
        }
        allowClose = true;
        Close();
    }

    async Task CheckForUpdatesAsync()
    {
        // At most one check runs at a time, and none once an update is already downloaded.
        if (checkingUpdate || quitting || pendingUpdate != null) return;
        checkingUpdate = true;
        checkUpdates.IsEnabled = false;
        // Five-minute limit; this timeout, the auto-update switch and window close all end in the
        // OperationCanceledException branch.
        var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        updateDownload = cancellation;
        updateInfo.Text = "Проверка новой версии…";
        try
        {
            pendingUpdate = await ApplicationUpdates.CheckAsync(new Progress<int>(value =>
            {
                // The allowClose checks keep progress and results off the UI once closing has
                // begun.
                if (!allowClose) updateInfo.Text = "Загрузка обновления: " + value + "%";
            }), cancellation.Token);
            if (allowClose) return;
            if (pendingUpdate == null) updateInfo.Text = "Версия " + ApplicationUpdates.VersionLabel + " · актуальна";
            else
            {
                updateInfo.Text = settings.AutomaticUpdates
                    ? pendingUpdate.Version + " · установится при выходе"
                    : pendingUpdate.Version + " · готово к установке";
                checkUpdates.Content = "Установить и перезапустить";
            }
            updateInfo.ToolTip = null;
        }
        catch (OperationCanceledException)
        {
            if (!allowClose) updateInfo.Text = settings.AutomaticUpdates ? "Проверка отложена" : "Автообновление выключено";
        }
        catch (Exception ex)
        {
            if (!allowClose) { updateInfo.Text = "Обновления пока недоступны"; updateInfo.ToolTip = ex.Message; }
        }
        finally
        {
            checkingUpdate = false;
            // Cleared only if the field still points at this check's source.
            if (updateDownload == cancellation) updateDownload = null;
            cancellation.Dispose();
            if (!allowClose) checkUpdates.IsEnabled = true;
        }
    }

    /// <summary>
    /// Synchronous path for session end that bypasses QuitAsync: it blocks at most 5 s waiting for
    /// the recording to finish, then saves settings.
    /// </summary>
    internal void PrepareForSessionEnd()
    {
        allowClose = true;
        quitting = true;
        ReleaseHotkeys();
        recorder?.Stop();
        recorder?.Completion.Wait(TimeSpan.FromSeconds(5));
        SaveSettings();
    }

    /// <summary>
    /// True only while this window is active and one of the three shortcut fields holds keyboard
    /// focus.
    /// </summary>
    bool CapturingHotkey => IsActive && (hotkeyBox.IsKeyboardFocusWithin || recordingHotkeyBox.IsKeyboardFocusWithin || pauseHotkeyBox.IsKeyboardFocusWithin);
    void ReleaseHotkeys() { windowHotkey?.Dispose(); recordingHotkey?.Dispose(); pauseHotkey?.Dispose(); }

    void RefreshGlobalHotkeys()
    {
        // Returns quietly until SourceInitialized has created the wrappers.
        if (windowHotkey == null || recordingHotkey == null || pauseHotkey == null) return;
        if (quitting || CapturingHotkey)
        {
            ReleaseHotkeys();
        }
        else
        {
            var failed = new List<string>();
            if (!windowHotkey.Set(settings.Hotkey)) failed.Add("открыть окно");
            // Conflicts resolve in order: the window key wins, then recording, then pause; if
            // recording and pause share a key, pause is reported as failed.
            if (settings.RecordingHotkey == settings.Hotkey || !recordingHotkey.Set(settings.RecordingHotkey)) failed.Add("запись");
            if (settings.PauseHotkey == settings.Hotkey || settings.PauseHotkey == settings.RecordingHotkey || !pauseHotkey.Set(settings.PauseHotkey)) failed.Add("пауза");
            if (failed.Count > 0) SetStatus("Не удалось включить клавиши: " + string.Join(", ", failed) + ". Проверьте назначения; клавиша может быть занята.", true);
        }
        UpdateHotkeyStatus();
    }

    void UpdateHotkeyStatus()
    {
        // Counts 0–3 currently registered keys for the status line, its colour and the tray
        // tooltip.
        var registered = (windowHotkey?.IsRegistered == true ? 1 : 0) + (recordingHotkey?.IsRegistered == true ? 1 : 0) + (pauseHotkey?.IsRegistered == true ? 1 : 0);
        var text = quitting ? "Завершение работы — горячие клавиши выключены"
                 : CapturingHotkey ? "Настройка клавиш — действия временно отключены"
                 : registered == 3 ? "AudioScreen активен — горячие клавиши работают во всех окнах"
                 : $"AudioScreen активен — работают клавиши: {registered} из 3";
        hotkeyStatus.Text = "● " + text;
        hotkeyStatus.SetResourceReference(TextBlock.ForegroundProperty, quitting || CapturingHotkey ? "AppMuted" : registered == 3 ? "AppSuccess" : "AppError");
        trayHotkeyStatus.Text = text;
        tray.Text = quitting ? "AudioScreen завершает работу" : $"AudioScreen · {(recorder == null ? "готов к записи" : recorder.IsPaused ? "пауза" : "идёт запись")} · клавиши {registered}/3";
    }

    IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Windows WM_HOTKEY message; wParam carries the id that Matches compares.
        const int hotkeyMessage = 0x0312;
        if (message == hotkeyMessage && !quitting && !CapturingHotkey)
        {
            // Recording is toggled through BeginInvoke so its async work starts after the message
            // hook returns.
            if (windowHotkey?.Matches(wParam) == true) { ShowRecorder(); record.Focus(); RefreshGlobalHotkeys(); handled = true; }
            else if (recordingHotkey?.Matches(wParam) == true) { Dispatcher.BeginInvoke(async () => await ToggleRecordingAsync()); handled = true; }
            else if (pauseHotkey?.Matches(wParam) == true) { TogglePause(); handled = true; }
        }
        // Always returns zero; handled tells WPF whether the message was consumed.
        return IntPtr.Zero;
    }

    async void RecordClick(object sender, RoutedEventArgs e) => await ToggleRecordingAsync();
    void PauseClick(object sender, RoutedEventArgs e) => TogglePause();
    void RefreshClick(object sender, RoutedEventArgs e) => RefreshSources();
    void BrowseClick(object sender, RoutedEventArgs e) => ChooseFolder();
    void OpenEditorClick(object sender, RoutedEventArgs e) => OpenEditor();
    void OpenFolderClick(object sender, RoutedEventArgs e) => OpenRecordings();
    void MinimiseClick(object sender, RoutedEventArgs e) => HideToTray();
    async void ExitClick(object sender, RoutedEventArgs e) => await QuitAsync();
    /// <summary>
    /// Apply buttons map to the action indices used by ApplyHotkey: 1 recording, 2 pause, 0 window.
    /// </summary>
    void ApplyRecordClick(object sender, RoutedEventArgs e) => ApplyHotkey(1);
    void ApplyPauseClick(object sender, RoutedEventArgs e) => ApplyHotkey(2);
    void ApplyWindowClick(object sender, RoutedEventArgs e) => ApplyHotkey(0);
}
