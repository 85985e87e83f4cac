using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AudioScreen;

/// <summary>
/// One system-wide key combination, registered on a window handle under a fixed id. WM_HOTKEY
/// carries that id in wParam. After Dispose the object can be Set again.
/// </summary>
internal sealed class GlobalHotkey(nint window, int id) : IDisposable
{
    const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004;
    Keys registered;

    public bool IsRegistered { get; private set; }

    /// <summary>
    /// Replaces this object's combination; false when Windows refuses it, for example because
    /// another program holds it. Setting the combination already held does not re-register.
    /// </summary>
    public bool Set(Keys keys)
    {
        if (IsRegistered && keys == registered) return true;
        Dispose();
        uint modifiers = ((keys & Keys.Control) != 0 ? ModControl : 0) | ((keys & Keys.Alt) != 0 ? ModAlt : 0)
            | ((keys & Keys.Shift) != 0 ? ModShift : 0);
        if (!RegisterHotKey(window, id, modifiers, (uint)(keys & Keys.KeyCode))) return false;
        registered = keys;
        IsRegistered = true;
        return true;
    }

    public bool Matches(nint wParam) => wParam == id;

    public void Dispose()
    {
        if (!IsRegistered) return;
        UnregisterHotKey(window, id);
        IsRegistered = false;
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);
}
