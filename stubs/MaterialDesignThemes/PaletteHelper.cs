// Stand-in for the MaterialDesignThemes package: a base theme with primary and secondary colours,
// applied to the application's MaterialDesignPaper and MaterialDesignBody brushes.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public enum BaseTheme
{
    Light,
    Dark
}

public class Theme
{
    public BaseTheme BaseTheme { get; private set; } = BaseTheme.Light;
    public Color PrimaryColor { get; private set; }
    public Color SecondaryColor { get; private set; }

    public void SetBaseTheme(BaseTheme baseTheme) => BaseTheme = baseTheme;
    public void SetPrimaryColor(Color color) => PrimaryColor = color;
    public void SetSecondaryColor(Color color) => SecondaryColor = color;
}

public class PaletteHelper
{
    static Theme? applied;

    /// <summary>The theme that SetTheme last applied, or a light one before the first call.</summary>
    public Theme GetTheme() => applied ?? new Theme();

    public void SetTheme(Theme theme)
    {
        applied = theme;
        bool dark = theme.BaseTheme == BaseTheme.Dark;
        // The light values match Themes/MaterialDesignTheme.xaml; these entries take precedence
        // over that merged dictionary.
        SetBrush("MaterialDesignPaper", dark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White);
        SetBrush("MaterialDesignBody", dark ? Color.FromRgb(0xF0, 0xF0, 0xF0) : Color.FromRgb(0x1F, 0x1F, 0x1F));
    }

    static void SetBrush(string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        Application.Current.Resources[key] = brush;
    }
}
