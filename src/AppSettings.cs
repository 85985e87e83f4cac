/*
 * Holds the user's preferences with built-in defaults and persists them as indented JSON in the
 * local application data folder. Load falls back to a fresh default object when the file is
 * absent, empty as JSON null, or unreadable. Save writes a temporary file and then moves it over
 * the real one.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace AudioScreen;

sealed class AppSettings
{
	public bool HasSavedSelection { get; set; }

	public string OutputFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "AudioScreen");
	public int Bitrate { get; set; } = 192;
	public string RecordingFormat { get; set; } = "MP3";
	public string EditorFormat { get; set; } = "MP3"; public int EditorBitrate { get; set; } = 192;
	public string ThemeMode { get; set; } = "Light";
	public string AccentColor { get; set; } = "Purple";
	public bool AutomaticUpdates { get; set; } = true;
	/// <summary>
	/// Hotkeys combine modifier flags with a key code in one Keys value, so one property stores the
	/// whole shortcut.
	/// </summary>
	public Keys Hotkey { get; set; } = Keys.Control | Keys.Shift | Keys.F9;
	public Keys RecordingHotkey { get; set; } = Keys.Control | Keys.Shift | Keys.F10;
	public Keys PauseHotkey { get; set; } = Keys.Control | Keys.Shift | Keys.F11;
	public List<string> DeviceIds { get; set; } = [];

	static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AudioScreen", "settings.json");

	/// <summary>
	/// Reads what Save wrote. Without a file the defaults apply silently; a file that cannot be
	/// read or parsed also gives the defaults, with a warning for the user.
	/// </summary>
	public static AppSettings Load(out string? warning)
	{
		warning = null;
		if (!File.Exists(SettingsPath)) return new();
		// Deserialize returns null for a JSON null literal; the ?? gives defaults in that case
		// too.
		try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new(); }
		catch (Exception error)
		{
			warning = "Не удалось прочитать сохранённые настройки, действуют настройки по умолчанию: " + error.Message;
			return new();
		}
	}

	public void Save()
	{
		// The AudioScreen folder may not exist on first save.
		Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
		string temporaryFile = SettingsPath + ".tmp";
		// The content goes to a .tmp file first, so a failed or interrupted write leaves the
		// previous settings.json untouched.
		File.WriteAllText(temporaryFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
		// The overwrite flag replaces an existing settings file in a single move.
		File.Move(temporaryFile, SettingsPath, true);
	}
}
