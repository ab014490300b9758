using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace CustomQuickChats.Input;

/// <summary>
/// Captures one key press for a binding through a low-level keyboard hook: the first non-modifier key with the
/// held modifiers as "Ctrl+Shift+T"-style text; Escape cancels. The hook runs on the thread that calls BeginListen
/// (the UI thread, whose message loop serves it) and only while listening.
/// </summary>
public sealed class KeyboardListenService : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int VK_ESCAPE = 0x1B;
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;

    private readonly LowLevelKeyboardProc _hookProc;
    private IntPtr _hook;
    private DispatcherQueue? _dispatcher;
    private Action<string>? _onCaptured;
    private Action? _onCancelled;

    public KeyboardListenService()
    {
        // Kept in a field so the delegate outlives the native hook.
        _hookProc = HookCallback;
    }

    public event EventHandler? ListenStarted;

    public event EventHandler? ListenFinished;

    private bool IsListening => _hook != IntPtr.Zero;

    /// <summary>
    /// Starts listening; a listen already running is replaced and its callbacks are dropped (callers cancel it
    /// first when its field must be restored).
    /// </summary>
    public void BeginListen(Action<string> onCaptured, Action onCancelled)
    {
        if (IsListening)
        {
            Stop();
        }

        _dispatcher = DispatcherQueue.GetForCurrentThread();
        _onCaptured = onCaptured;
        _onCancelled = onCancelled;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero)
        {
            _onCaptured = null;
            _onCancelled = null;
            onCancelled();
            return;
        }

        ListenStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops a running listen and reports it cancelled; does nothing when not listening.
    /// </summary>
    public void Cancel()
    {
        if (!IsListening)
        {
            return;
        }

        var onCancelled = _onCancelled;
        Stop();
        onCancelled?.Invoke();
        ListenFinished?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        Cancel();
    }

    private void Stop()
    {
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _onCaptured = null;
        _onCancelled = null;
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        var message = (int)wParam;
        if (nCode < 0 || !IsListening || (message != WM_KEYDOWN && message != WM_SYSKEYDOWN))
        {
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        var vk = Marshal.ReadInt32(lParam);
        if (IsModifier(vk))
        {
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        var onCaptured = _onCaptured;
        var onCancelled = _onCancelled;
        var binding = vk == VK_ESCAPE ? null : FormatBinding(vk);
        Stop();

        // Finish outside the hook so the UI work does not hold up keyboard input.
        void Finish()
        {
            if (binding is null)
            {
                onCancelled?.Invoke();
            }
            else
            {
                onCaptured?.Invoke(binding);
            }

            ListenFinished?.Invoke(this, EventArgs.Empty);
        }

        if (_dispatcher is null || !_dispatcher.TryEnqueue(Finish))
        {
            Finish();
        }

        // The captured key (or Escape) is swallowed.
        return (IntPtr)1;
    }

    private static bool IsModifier(int vk) =>
        vk is VK_SHIFT or VK_CONTROL or VK_MENU
            or 0xA0 or 0xA1 // left/right Shift
            or 0xA2 or 0xA3 // left/right Ctrl
            or 0xA4 or 0xA5 // left/right Alt
            or 0x5B or 0x5C; // left/right Windows

    private static string FormatBinding(int vk)
    {
        var parts = new List<string>();
        if (IsDown(VK_CONTROL))
        {
            parts.Add("Ctrl");
        }

        if (IsDown(VK_SHIFT))
        {
            parts.Add("Shift");
        }

        if (IsDown(VK_MENU))
        {
            parts.Add("Alt");
        }

        parts.Add(KeyName(vk));
        return string.Join("+", parts);
    }

    /// <summary>
    /// The Windows Forms Keys name, with the usual names where Keys has two for one value.
    /// </summary>
    private static string KeyName(int vk) => vk switch
    {
        0x0D => "Enter",
        0x14 => "CapsLock",
        0x21 => "PageUp",
        0x22 => "PageDown",
        _ => ((System.Windows.Forms.Keys)vk).ToString()
    };

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
