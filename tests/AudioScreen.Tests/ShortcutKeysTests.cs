/*
 * Checks which key combinations ShortcutKeys.IsValid allows and that Describe writes the modifiers
 * as Ctrl, Alt, Shift and then the key's display name.
 */
using System.Windows.Forms;
using Xunit;

namespace AudioScreen;

public class ShortcutKeysTests
{
    [Theory]
    [InlineData(Keys.A, true)]
    [InlineData(Keys.Control | Keys.Shift | Keys.F9, true)]
    [InlineData(Keys.Control | Keys.F12, false)]
    // A modifier bit beyond Ctrl, Alt and Shift, as the Windows key would set.
    [InlineData(Keys.Control | Keys.A | (Keys)0x80000, false)]
    public void IsValidAcceptsOnlyAllowedCombinations(Keys keys, bool valid) => Assert.Equal(valid, ShortcutKeys.IsValid(keys));

    /// <summary>
    /// The first case gives the flags out of order, so the output shows that Describe sorts the
    /// modifiers itself.
    /// </summary>
    [Theory]
    [InlineData(Keys.Shift | Keys.Alt | Keys.Control | Keys.D7, "Ctrl + Alt + Shift + 7")]
    [InlineData(Keys.Control | Keys.OemMinus, "Ctrl + -")]
    [InlineData(Keys.Alt | Keys.Space, "Alt + Пробел")]
    [InlineData(Keys.F9, "F9")]
    public void DescribeNamesModifiersInOrderAndTheKey(Keys keys, string text) => Assert.Equal(text, ShortcutKeys.Describe(keys));
}
