/*
 * Checks that AppSettings survives a Save and Load round trip inside a temporary app-data folder.
 * Both objects are compared through their JSON serializations, so every serialized property is
 * checked at once. It also checks that a missing or truncated settings.json gives the defaults.
 */
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace AudioScreen;

[Collection(nameof(LocalAppData))]
public class SettingsTests : LocalAppData
{
    [Fact]
    public void LoadReturnsWhatSaveWrote()
    {
        var saved = new AppSettings
        {
            HasSavedSelection = true, OutputFolder = Path.Combine(Root, "Записи"), Bitrate = 320, RecordingFormat = "FLAC",
            EditorFormat = "WAV", EditorBitrate = 128, ThemeMode = "Dark", AccentColor = "Teal", AutomaticUpdates = false,
            Hotkey = Keys.Alt | Keys.F1, RecordingHotkey = Keys.Control | Keys.D5, PauseHotkey = Keys.Shift | Keys.Pause,
            DeviceIds = ["{0.0.1.00000000}.{mic}", "{0.0.0.00000000}.{speakers}"]
        };
        saved.Save();

        var loaded = AppSettings.Load(out var warning);

        Assert.Null(warning);
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void LoadFallsBackToDefaults()
    {
        string defaults = JsonSerializer.Serialize(new AppSettings());

        // The fresh folder has no settings.json yet, so Load returns defaults and gives no
        // warning.
        Assert.Equal(defaults, JsonSerializer.Serialize(AppSettings.Load(out var missingWarning)));
        Assert.Null(missingWarning);

        Directory.CreateDirectory(AppFolder);
        // A JSON document cut off mid-value. Load still returns defaults but reports a warning.
        File.WriteAllText(Path.Combine(AppFolder, "settings.json"), "{ \"Bitrate\": ");
        Assert.Equal(defaults, JsonSerializer.Serialize(AppSettings.Load(out var brokenWarning)));
        Assert.StartsWith("Не удалось прочитать сохранённые настройки", brokenWarning);
    }
}
