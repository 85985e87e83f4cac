/*
 * Applies a light or dark mode and an accent palette. Apply updates the Material Design theme and
 * stores frozen App* brushes in the application resources, some of them blended from the surface
 * and accent colours. It then recolours the title bar of every open window through DWM, using the
 * stored surface and ink brushes and the shared IsDark flag.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace AudioScreen;

internal sealed record AccentPalette(string Id, string Name, string Light, string Dark);

internal static class AppAppearance
{
    internal static readonly AccentPalette[] Palettes =
    [
        new("Purple", "Фиолетовый", "#6750A4", "#D0BCFF"),
        new("Blue", "Синий", "#1565C0", "#90CAF9"),
        new("Teal", "Бирюзовый", "#00796B", "#80CBC4"),
        new("Green", "Зелёный", "#2E7D32", "#A5D6A7"),
        new("Orange", "Оранжевый", "#AD4A00", "#FFB74D"),
        new("Red", "Красный", "#C62828", "#EF9A9A"),
        new("Pink", "Розовый", "#AD1457", "#F48FB1"),
        new("Slate", "Серо-синий", "#455A64", "#B0BEC5")
    ];

    /// <summary>
    /// Set only by Apply and read by ApplyTitleBar.
    /// </summary>
    internal static bool IsDark { get; private set; }

    /// <summary>
    /// Only the exact mode "Dark" selects dark. An accent id with no exact match falls back to the
    /// first palette.
    /// </summary>
    internal static void Apply(string mode, string accentId)
    {
        var palette = Palettes.FirstOrDefault(p => p.Id == accentId) ?? Palettes[0];
        IsDark = mode == "Dark";
        var accent = Parse(IsDark ? palette.Dark : palette.Light);
        var surface = Parse(IsDark ? "#1C1B1F" : "#FFFBFE");
        var ink = Parse(IsDark ? "#F3EFF7" : "#242128");
        var helper = new PaletteHelper();
        var theme = helper.GetTheme();
        theme.SetBaseTheme(IsDark ? BaseTheme.Dark : BaseTheme.Light);
        theme.SetPrimaryColor(accent);
        theme.SetSecondaryColor(accent);
        helper.SetTheme(theme);

        SetBrush("AppInk", ink);
        SetBrush("AppMuted", Parse(IsDark ? "#CAC4D0" : "#625D68"));
        SetBrush("AppAccent", accent);
        SetBrush("AppSurface", surface);
        // Each tint moves the surface colour toward the accent by a fraction that depends on the
        // mode. For example, the sidebar uses 0.1 in light mode and 0.06 in dark mode.
        SetBrush("AppTonal", Blend(surface, accent, IsDark ? 0.1 : 0.08));
        SetBrush("AppSidebar", Blend(surface, accent, IsDark ? 0.06 : 0.1));
        SetBrush("AppPanel", Blend(surface, accent, IsDark ? 0.06 : 0.045));
        SetBrush("AppEffects", Blend(surface, accent, IsDark ? 0.16 : 0.13));
        SetBrush("AppBrand", Blend(surface, accent, IsDark ? 0.23 : 0.18));
        SetBrush("AppGrid", Blend(surface, accent, IsDark ? 0.26 : 0.2));
        // Keeps the accent's RGB with reduced alpha: 64 of 255 in dark mode and 38 in light mode.
        SetBrush("AppSelection", Color.FromArgb(IsDark ? (byte)0x40 : (byte)0x26, accent.R, accent.G, accent.B));
        SetBrush("AppError", Parse(IsDark ? "#FFB4AB" : "#B3261E"));
        SetBrush("AppWarning", Parse(IsDark ? "#FFD180" : "#865500"));
        SetBrush("AppSuccess", Parse(IsDark ? "#A5D6A7" : "#356A36"));
        foreach (Window window in Application.Current.Windows) ApplyTitleBar(window);
    }

    /// <summary>
    /// Skips windows that have no native handle yet. Attribute 20 receives the dark flag, 35 the
    /// surface colour and 36 the ink colour. Apply must already have stored those brushes, or
    /// FindResource throws.
    /// </summary>
    internal static void ApplyTitleBar(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return;
        int dark = IsDark ? 1 : 0;
        DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
        int background = ToColorRef(((SolidColorBrush)Application.Current.FindResource("AppSurface")).Color);
        int foreground = ToColorRef(((SolidColorBrush)Application.Current.FindResource("AppInk")).Color);
        DwmSetWindowAttribute(handle, 35, ref background, sizeof(int));
        DwmSetWindowAttribute(handle, 36, ref foreground, sizeof(int));
    }

    internal static Color Parse(string value) => (Color)ColorConverter.ConvertFromString(value);

    /// <summary>
    /// Mixes each channel separately: background 200, accent 100 and amount 0.1 give 200*0.9 +
    /// 100*0.1 = 190. Alpha is dropped.
    /// </summary>
    private static Color Blend(Color background, Color accent, double amount) => Color.FromRgb(
        (byte)Math.Round(background.R * (1 - amount) + accent.R * amount),
        (byte)Math.Round(background.G * (1 - amount) + accent.G * amount),
        (byte)Math.Round(background.B * (1 - amount) + accent.B * amount));

    /// <summary>
    /// The frozen brush is immutable, and assigning the key replaces any earlier brush stored under
    /// it.
    /// </summary>
    private static void SetBrush(string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        Application.Current.Resources[key] = brush;
    }

    /// <summary>
    /// Puts red in the low byte: R 0x12, G 0x34, B 0x56 give 0x563412.
    /// </summary>
    private static int ToColorRef(Color color) => color.R | (color.G << 8) | (color.B << 16);

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
}
