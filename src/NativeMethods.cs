/*
 * Collects the Win32, shell and multimedia entry points, message and flag constants, and interop
 * structs used for low-level hooks, synthetic and raw input, system cursors, the clipboard and
 * monitor queries. Most members are plain P/Invoke declarations. Three helpers add logic: two turn
 * off power throttling, and Downloads resolves the Downloads folder with a fallback. The INPUT
 * struct and its explicit-layout union form the array that SendInput reads through a pointer.
 */
namespace Obviro.Motor;

using System.Runtime.InteropServices;

// Tudo que o motor chama lá fora.
internal static class NativeMethods {
    public const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    public const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    public const int WM_INPUT = 0x00FF, WM_DISPLAYCHANGE = 0x7E, WM_CLIPBOARDUPDATE = 0x031D, WM_APP = 0x8000;
    public const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202;
    public const int WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205, WM_MBUTTONDOWN = 0x207, WM_MBUTTONUP = 0x208;
    public const int WM_MOUSEWHEEL = 0x20A, WM_XBUTTONDOWN = 0x20B, WM_XBUTTONUP = 0x20C, WM_MOUSEHWHEEL = 0x20E;
    /// <summary>
    /// LLMHF_INJECTED and LLKHF_EXTENDED share 0x01 because they are tested against different flags
    /// fields: the mouse hook struct and the keyboard hook struct.
    /// </summary>
    public const uint LLMHF_INJECTED = 0x01, LLKHF_EXTENDED = 0x01, LLKHF_INJECTED = 0x10, LLKHF_UP = 0x80;
    public const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    public const uint MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4;
    public const uint MOUSEEVENTF_RIGHTDOWN = 0x8, MOUSEEVENTF_RIGHTUP = 0x10;
    public const uint MOUSEEVENTF_MIDDLEDOWN = 0x20, MOUSEEVENTF_MIDDLEUP = 0x40;
    public const uint MOUSEEVENTF_XDOWN = 0x80, MOUSEEVENTF_XUP = 0x100;
    public const uint MOUSEEVENTF_WHEEL = 0x800, MOUSEEVENTF_HWHEEL = 0x1000;
    /// <summary>
    /// With MOUSEEVENTF_ABSOLUTE, dx and dy are normalized to 0–65535 instead of pixels. Adding
    /// VIRTUALDESK maps that range over the whole virtual desktop rather than the primary monitor.
    /// </summary>
    public const uint MOUSEEVENTF_MOVE_NOCOALESCE = 0x2000, MOUSEEVENTF_VIRTUALDESK = 0x4000, MOUSEEVENTF_ABSOLUTE = 0x8000;
    public const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2;
    /// <summary>
    /// RIDEV_INPUTSINK lets the target window receive raw input even when it is not in the
    /// foreground. RID_INPUT is the command passed to GetRawInputData, and RIM_TYPEMOUSE is
    /// compared with the raw input header's device type.
    /// </summary>
    public const uint RIDEV_INPUTSINK = 0x100, RID_INPUT = 0x10000003, RIM_TYPEMOUSE = 0;
    public const ushort MOUSE_MOVE_ABSOLUTE = 0x01;
    /// <summary>
    /// Passing SPI_SETCURSORS to SystemParametersInfo makes Windows reload the system cursor set,
    /// undoing earlier SetSystemCursor replacements.
    /// </summary>
    public const uint SPI_SETCURSORS = 0x57;

    /// <summary>
    /// Native code keeps only a function pointer to the delegate given to SetWindowsHookEx, so the
    /// caller must keep the delegate referenced for as long as the hook is installed.
    /// </summary>
    public delegate nint HookProc(int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool UnhookWindowsHookEx(nint hhk);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string lpModuleName);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern unsafe uint SendInput(uint nInputs, INPUT* pInputs, int cbSize);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT lpPoint);
    [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern unsafe bool RegisterRawInputDevices(RAWINPUTDEVICE* pRawInputDevices, uint uiNumDevices, uint cbSize);
    [DllImport("user32.dll")]
    public static extern unsafe uint GetRawInputData(nint hRawInput, uint uiCommand, void* pData, ref uint pcbSize, uint cbSizeHeader);
    [DllImport("user32.dll")] public static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint CreateCursor(nint hInst, int xHotSpot, int yHotSpot, int nWidth, int nHeight, byte[] pvANDPlane, byte[] pvXORPlane);
    [DllImport("user32.dll")] public static extern nint CopyIcon(nint hIcon);
    /// <summary>
    /// SetSystemCursor takes ownership of the handle and destroys it, which is why a cursor that
    /// must survive is passed through CopyIcon first.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern bool SetSystemCursor(nint hcur, uint id);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, nint pvParam, uint fWinIni);

    /// <summary>
    /// A negative result (high bit set) means the key is down at the moment of the call.
    /// </summary>
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)] public static extern bool AddClipboardFormatListener(nint hwnd);
    /// <summary>
    /// The number changes with every clipboard update, so comparing two readings detects a change
    /// without opening the clipboard.
    /// </summary>
    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint lprcClip, MonitorEnumProc lpfnEnum, nint dwData);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFOEX lpmi);

    [DllImport("user32.dll")] public static extern int GetSystemMetrics(int nIndex);
    [DllImport("shcore.dll")] public static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetProcessInformation(nint hProcess, int infoClass, ref POWER_THROTTLING_STATE info, int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetThreadInformation(nint hThread, int infoClass, ref POWER_THROTTLING_STATE info, int size);

    [DllImport("kernel32.dll")] public static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll")] public static extern nint GetCurrentThread();

    [DllImport("winmm.dll")] public static extern uint timeBeginPeriod(uint uPeriod);

    [DllImport("shell32.dll")]
    public static extern int SHGetKnownFolderPath(in Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);

    /// <summary>
    /// Info class 4 is process power throttling. Mask 0x5 covers the execution-speed bit (0x1) and
    /// the timer-resolution bit (0x4), and StateMask 0 opts out of both. The returned flag reflects
    /// only SetProcessInformation, not timeBeginPeriod.
    /// </summary>
    public static bool SemEconomiaNoProcesso() {
        var info = new POWER_THROTTLING_STATE { Version = 1, ControlMask = 0x5, StateMask = 0 };
        bool certo = SetProcessInformation(GetCurrentProcess(), 4, ref info, Marshal.SizeOf<POWER_THROTTLING_STATE>());
        timeBeginPeriod(1);
        return certo;
    }

    // Desliga a economia de energia dessa thread.
    public static void SemEconomiaNaThread() {
        // For a thread only the execution-speed bit (0x1) is controlled under info class 3.
        // Failure is not reported.
        var info = new POWER_THROTTLING_STATE { Version = 1, ControlMask = 0x1, StateMask = 0 };
        SetThreadInformation(GetCurrentThread(), 3, ref info, Marshal.SizeOf<POWER_THROTTLING_STATE>());
    }

    public static string Downloads() {
        // SHGetKnownFolderPath returns an HRESULT, so any nonzero value takes the fallback path
        // under the user profile.
        if (SHGetKnownFolderPath(PastaDownloads, 0, 0, out var ptr) != 0)
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // On success the path is COM-allocated memory. It is copied to a managed string first and
        // then freed in finally, even if the copy throws.
        try { return Marshal.PtrToStringUni(ptr) ?? ""; } finally { Marshal.FreeCoTaskMem(ptr); }
    }

    public static readonly Guid PastaDownloads = new("374DE290-123F-4565-9164-39C4925E467B");

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT { public uint type; public INPUTUNION Union; }

    /// <summary>
    /// Both members start at offset 0, so the union is as large as MOUSEINPUT, the bigger one. This
    /// keeps Marshal.SizeOf&lt;INPUT&gt;() equal to the native size, and the type field decides
    /// which member Windows reads.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct INPUTUNION {
        [FieldOffset(0)] public MOUSEINPUT MouseInput;
        [FieldOffset(0)] public KEYBDINPUT KeyboardInput;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// cbSize must be set to Marshal.SizeOf&lt;MONITORINFOEX&gt;() before GetMonitorInfo, or the
    /// call fails. szDevice is a fixed 32-character inline buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT {
        public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public nint dwExtraInfo; }

    public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, nint lprcMonitor, nint dwData);

    [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] public struct POWER_THROTTLING_STATE { public uint Version, ControlMask, StateMask; }
    [StructLayout(LayoutKind.Sequential)] public struct RAWINPUTDEVICE { public ushort usUsagePage, usUsage; public uint dwFlags; public nint hwndTarget; }
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
}
