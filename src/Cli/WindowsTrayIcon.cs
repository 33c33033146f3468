/*
 * Puts one icon in the Windows notification area through shell32 Shell_NotifyIcon calls, with no
 * WinForms dependency. The constructor adds the icon against a window handle and id supplied by
 * the caller, then switches it to version 4 behavior. The owning window's procedure must pass its
 * messages to HandleMessage, which raises LeftClick or RightClick. Every shell call is built by
 * BuildNotifyIconData from the same stored handle, id, icon and tooltip, so tooltip changes and
 * balloons modify the existing icon. Dispose removes the icon and destroys the icon handle, so the
 * instance owns the handle it was given.
 */
using System.Runtime.InteropServices;

namespace BelbeRex.Cli;

/// <summary>
/// 系统托盘图标
/// 通过 shell32 的 Shell_NotifyIcon 接口实现，无需 WinForms 依赖。
/// </summary>
internal sealed class WindowsTrayIcon : IDisposable
{
    /// <summary>
    /// Callback message the shell sends to hWnd for icon events; HandleMessage compares the window
    /// message number against it.
    /// </summary>
    public const int WM_TRAYICON = 0x8001;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONUP = 0x0205;

    private const uint NIM_ADD = 0;
    private const uint NIM_MODIFY = 1;
    private const uint NIM_DELETE = 2;
    private const uint NIM_SETVERSION = 4;

    private const uint NIF_MESSAGE = 0x01;
    private const uint NIF_ICON = 0x02;
    private const uint NIF_TIP = 0x04;
    private const uint NIF_INFO = 0x10;

    private const uint NOTIFYICON_VERSION_4 = 4;
    private const uint NIIF_INFO = 0x01;

    private const int IDI_APPLICATION = 32512;

    /// <summary>
    /// hWnd and uID together identify the icon to the shell, so every add, modify and delete must
    /// carry the same pair.
    /// </summary>
    private readonly nint hWnd;
    private readonly uint uID;
    /// <summary>
    /// Icon handle owned by this instance; Dispose destroys it and zeroes it so a second Dispose
    /// does nothing.
    /// </summary>
    private nint hIcon;
    private string tooltip;
    /// <summary>
    /// Set only after NIM_ADD succeeds; it guards modify and delete so they are skipped when the
    /// icon was never added or has already been removed.
    /// </summary>
    private bool added;

    public event Action? LeftClick;
    public event Action? RightClick;

    public WindowsTrayIcon(nint hWnd, nint hIcon, string tooltip, uint uID = 1)
    {
        this.hWnd = hWnd;
        this.uID = uID;
        this.hIcon = hIcon;
        this.tooltip = tooltip;

        // The first add carries the message, icon and tip flags so the shell knows where to post
        // events and what to show.
        var nid = BuildNotifyIconData(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        if (!Shell_NotifyIcon(NIM_ADD, ref nid))
        {
            throw new InvalidOperationException("Shell_NotifyIcon 添加托盘图标失败");
        }
        // Set before the version call, whose result is ignored, so Dispose still removes the icon
        // even if the switch to version 4 fails.
        added = true;

        // 切换到 NOTIFYICON_VERSION_4 行为
        nid.uTimeoutOrVersion = NOTIFYICON_VERSION_4;
        Shell_NotifyIcon(NIM_SETVERSION, ref nid);
    }

    /// <summary>
    /// 窗口过程：处理托盘图标的鼠标事件
    /// 应在自定义窗口类的 WndProc 中调用。
    /// 传入的是消息号 msg（不是 wParam）：msg == WM_TRAYICON 时表示是托盘消息，鼠标事件在 lParam 的低位字。
    /// </summary>
    /// <returns>如果该消息是托盘消息返回 true</returns>
    public bool HandleMessage(int msg, nint lParam)
    {
        if (msg != WM_TRAYICON)
        {
            return false;
        }

        // Under version 4 the low word of lParam holds the mouse event; masking with 0xFFFF drops
        // the high word, so an lParam of 0x00010202 yields 0x0202, a left button release.
        var mouseMsg = (int)(lParam.ToInt64() & 0xFFFF);
        if (mouseMsg == WM_LBUTTONUP)
        {
            LeftClick?.Invoke();
        }
        else if (mouseMsg == WM_RBUTTONUP)
        {
            RightClick?.Invoke();
        }
        // Any tray message counts as handled, including mouse events other than the two button
        // releases, which raise no event.
        return true;
    }

    public string Tooltip
    {
        set
        {
            tooltip = value;
            // The new text is stored even when the icon is not added, so later shell calls built
            // from the stored fields still use it.
            ModifyNoRecreate(NIF_TIP);
        }
    }

    /// <summary>
    /// 弹出气泡提示
    /// </summary>
    public void ShowBalloon(string title, string text)
    {
        var nid = BuildNotifyIconData(NIF_INFO);
        // Limits of 63 and 255 leave room for the terminating null in the 64 and 256 character
        // buffers of the struct.
        nid.szInfoTitle = Truncate(title, 63);
        nid.szInfo = Truncate(text, 255);
        nid.dwInfoFlags = NIIF_INFO;
        Shell_NotifyIcon(NIM_MODIFY, ref nid);
    }

    public void Dispose()
    {
        if (added)
        {
            // Delete needs only the handle and id, so no flags are set.
            var nid = BuildNotifyIconData(0);
            Shell_NotifyIcon(NIM_DELETE, ref nid);
            added = false;
        }
        if (hIcon != nint.Zero)
        {
            DestroyIcon(hIcon);
            hIcon = nint.Zero;
        }
    }

    /// <summary>
    /// 加载当前程序的图标，失败时使用系统默认应用图标
    /// </summary>
    public static nint LoadApplicationIcon()
    {
        var path = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(path))
        {
            var large = new nint[1];
            var small = new nint[1];
            // ExtractIconEx returns the number of icons extracted; zero means no icon at index 0
            // could be read, and the system icon is used instead.
            if (ExtractIconEx(path, 0, large, small, 1) > 0)
            {
                // The small icon is preferred and the other one is destroyed so it does not leak:
                // with both extracted, small[0] is returned and large[0] freed; with only
                // large[0], it is returned and nothing is freed.
                var chosen = small[0] != nint.Zero ? small[0] : large[0];
                var other = chosen == small[0] ? large[0] : small[0];
                if (other != nint.Zero)
                {
                    DestroyIcon(other);
                }
                if (chosen != nint.Zero)
                {
                    return chosen;
                }
            }
        }
        // The stock icon from LoadIcon is shared and must not be destroyed, so a copy is returned,
        // which Dispose can destroy like an extracted icon.
        return CopyIcon(LoadIcon(nint.Zero, new nint(IDI_APPLICATION)));
    }

    private void ModifyNoRecreate(uint flags)
    {
        if (!added)
        {
            return;
        }
        var nid = BuildNotifyIconData(flags);
        Shell_NotifyIcon(NIM_MODIFY, ref nid);
    }

    private NOTIFYICONDATA BuildNotifyIconData(uint flags)
    {
        return new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = hWnd,
            uID = uID,
            uFlags = flags,
            uCallbackMessage = WM_TRAYICON,
            hIcon = hIcon,
            szTip = Truncate(tooltip, 127),
        };
    }

    private static string Truncate(string? value, int maxLen)
    {
        // Null and empty both become an empty string for the fixed buffers; longer text is cut to
        // maxLen characters.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        return value.Substring(0, Math.Min(value.Length, maxLen));
    }

    #region P/Invoke

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string lpszFile, int nIconIndex, nint[] phIconLarge, nint[] phIconSmall, uint nIcons);

    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint hInstance, nint lpIconName);

    [DllImport("user32.dll")]
    private static extern nint CopyIcon(nint hIcon);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    // 结构体在下面

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public int uCallbackMessage;
        public nint hIcon;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;

        public uint dwState;
        public uint dwStateMask;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;

        /// <summary>
        /// One shared field: the version number for NIM_SETVERSION, otherwise the balloon timeout.
        /// </summary>
        public uint uTimeoutOrVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;

        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }
    #endregion
}
