/*
 * Checks and formats hotkey combinations held as Windows Forms Keys values, where the low bits are
 * the key code and Control, Alt and Shift are separate flag bits.
 */
using System.Windows.Forms;

namespace AudioScreen;

internal static class ShortcutKeys
{
    public static bool IsValid(Keys keys)
    {
        var key = keys & Keys.KeyCode;
        // F12 is rejected whatever modifiers come with it.
        if (key == Keys.F12)
            return false;
        // Any set bit other than the key code and the three modifiers makes the combination
        // invalid.
        if ((keys & ~(Keys.KeyCode | Keys.Control | Keys.Alt | Keys.Shift)) != 0)
            return false;
        // A modifier pressed alone has no key code in these lists, so it is rejected.
        bool regularKey = key is >= Keys.A and <= Keys.Z or >= Keys.D0 and <= Keys.D9 or >= Keys.F1 and <= Keys.F24
            or >= Keys.NumPad0 and <= Keys.Divide or Keys.Oemtilde or Keys.OemMinus or Keys.Oemplus or Keys.OemOpenBrackets
            or Keys.OemCloseBrackets or Keys.OemPipe or Keys.OemSemicolon or Keys.OemQuotes or Keys.Oemcomma
            or Keys.OemPeriod or Keys.OemQuestion or Keys.Oem102;

        return regularKey || key is Keys.Space or Keys.Enter or Keys.Escape or Keys.Back or Keys.Pause
            or Keys.Insert or Keys.Delete or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown
            or Keys.Left or Keys.Up or Keys.Right or Keys.Down;
    }

    /// <summary>
    /// Modifiers always come first, in the order Ctrl, Alt, Shift. For example, Control|Shift|D5
    /// gives "Ctrl + Shift + 5". Keys with no case below use their enum name, so F5 gives "F5". The
    /// input is not checked with IsValid here.
    /// </summary>
    public static string Describe(Keys keys)
    {
        var parts = new List<string>();
        if ((keys & Keys.Control) != 0) parts.Add("Ctrl");
        if ((keys & Keys.Alt) != 0)     parts.Add("Alt");
        if ((keys & Keys.Shift) != 0)   parts.Add("Shift");

        string key = (keys & Keys.KeyCode) switch
        {
            >= Keys.D0 and <= Keys.D9 => ((int)(keys & Keys.KeyCode) - (int)Keys.D0).ToString(),
            Keys.Oemtilde => "`", Keys.OemMinus => "-", Keys.Oemplus => "=", Keys.OemOpenBrackets => "[",
            Keys.OemCloseBrackets => "]", Keys.OemPipe => "\\", Keys.OemSemicolon => ";", Keys.OemQuotes => "'",
            Keys.Oemcomma => ",", Keys.OemPeriod => ".", Keys.OemQuestion => "/", Keys.Oem102 => "\\",
            Keys.Space => "Пробел", Keys.Enter => "Enter", Keys.Escape => "Esc", Keys.Back => "Backspace",
            var other => other.ToString()
        };
        parts.Add(key);
        return string.Join(" + ", parts);
    }
}
