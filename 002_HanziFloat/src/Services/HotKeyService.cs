using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace HanziFloat.Services;

/// <summary>
/// Service for registering and managing global hotkeys.
///
/// Uses the edition's modifiers (AppBuildInfo.HotKeyModifiers) plus a letter from
/// LanguagePack, so two installs running together don't steal each other's shortcut.
/// </summary>
public class HotKeyService : IDisposable
{
    // Win32 API constants
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_WIN = 0x0008;
    private const int WM_HOTKEY = 0x0312;

    // Hotkey IDs
    private const int HOTKEY_ID_SHOW_HIDE = 9001;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private IntPtr _hWnd;
    private Action? _onHotKeyPressed;
    private bool _disposed = false;

    /// <summary>Display string for the show/hide hotkey.</summary>
    public static string HotKeyText => AppBuildInfo.HotKeyModifiers + "+" + LanguagePack.Current.HotKeyLetter;

    /// <summary>
    /// Parses the text format "Ctrl+Alt" into the corresponding Win32
    /// modifier bitmask. Names mapped: Ctrl, Alt, Shift, Win.
    /// </summary>
    private static uint ParseModifiers(string text)
    {
        // Unknown names are ignored, so a misspelled modifier is silently dropped instead of
        // failing.
        uint mods = 0;
        foreach (var raw in text.Split('+'))
        {
            switch (raw.Trim().ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    mods |= MOD_CONTROL;
                    break;
                case "alt":
                    mods |= MOD_ALT;
                    break;
                case "shift":
                    mods |= MOD_SHIFT;
                    break;
                case "win":
                    mods |= MOD_WIN;
                    break;
            }
        }
        return mods;
    }

    /// <summary>
    /// A null letter, or one that isn't a Key name, falls back to W so that something is still
    /// registered.
    /// </summary>
    private static uint VirtualKeyFromLetter(string letter) =>
        Enum.TryParse<Key>(letter?.Trim(), ignoreCase: true, out var key)
            ? (uint)KeyInterop.VirtualKeyFromKey(key)
            : (uint)KeyInterop.VirtualKeyFromKey(Key.W);

    /// <summary>
    /// Initialize the hotkey service with the main window
    /// </summary>
    public void Initialize(Window window, Action onHotKeyPressed)
    {
        _onHotKeyPressed = onHotKeyPressed;

        // Get window handle
        var helper = new WindowInteropHelper(window);
        // Handle stays zero until the window's HWND exists, so this must run after the window is
        // shown or its source is initialized.
        _hWnd = helper.Handle;

        // Add message hook
        var source = HwndSource.FromHwnd(_hWnd);
        // The hook is added before registering so that the first WM_HOTKEY is already routed here.
        source.AddHook(WndProc);

        RegisterHotKey(_hWnd, HOTKEY_ID_SHOW_HIDE,
            ParseModifiers(AppBuildInfo.HotKeyModifiers),
            VirtualKeyFromLetter(LanguagePack.Current.HotKeyLetter));
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            int id = wParam.ToInt32();

            // Only this id is marked handled, and other hotkey messages keep flowing to the
            // window.
            if (id == HOTKEY_ID_SHOW_HIDE)
            {
                _onHotKeyPressed?.Invoke();
                handled = true;
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Unregister hotkeys
    /// </summary>
    public void Dispose()
    {
        // Does nothing if Initialize never got a handle, and _disposed makes repeated calls
        // harmless.
        if (!_disposed && _hWnd != IntPtr.Zero)
        {
            UnregisterHotKey(_hWnd, HOTKEY_ID_SHOW_HIDE);
            _disposed = true;
        }
    }
}
