/*
 * Turns a tree of MenuEntry values into a Win32 popup menu at the cursor, runs the chosen entry's
 * Click action, then destroys the menu. An invisible window created in the constructor owns the
 * menu and receives WM_SETTINGCHANGE, which reapplies the dark-mode preference first set at
 * construction. Build numbers leaf items and records their actions in a map keyed by command id,
 * so the id that TrackPopupMenuEx returns leads straight to the action.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OBSTrackDesktop;

/// <summary>
/// Win32 原生選單，跟隨系統深色/淺色主題。
///
/// 跟隨系統主題靠未公開的 uxtheme #135 SetPreferredAppMode；
/// #136 FlushMenuThemes 另外強制刷新快取的主題資料。
/// </summary>
internal sealed class NativeMenu : NativeWindow, IDisposable
{
    private const uint MF_STRING = 0x0000, MF_GRAYED = 0x0001, MF_CHECKED = 0x0008,
        MF_POPUP = 0x0010, MF_SEPARATOR = 0x0800;
    private const uint TPM_RIGHTBUTTON = 0x0002, TPM_NONOTIFY = 0x0080, TPM_RETURNCMD = 0x0100;
    private const int WM_NULL = 0, WM_SETTINGCHANGE = 0x001A, PreferredAppModeAllowDark = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenuW(nint hMenu, uint uFlags, nuint uIDNewItem, string? lpNewItem);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint hMenu);
    [DllImport("user32.dll")] private static extern bool SetMenuDefaultItem(nint hMenu, uint uItem, uint fByPos);
    [DllImport("user32.dll")] private static extern int TrackPopupMenuEx(nint hMenu, uint uFlags, int x, int y, nint hwnd, nint lptpm);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT lpPoint);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("uxtheme.dll", EntryPoint = "#135")]
    private static extern int SetPreferredAppMode(int mode);
    [DllImport("uxtheme.dll", EntryPoint = "#136")]
    private static extern void FlushMenuThemes();

    /// <summary>
    /// Set for the whole of Show, so a nested Show call made while the menu's modal loop is still
    /// dispatching messages returns without doing anything.
    /// </summary>
    private bool showing;

    public NativeMenu()
    {
        CreateHandle(new CreateParams { Caption = "OBSTrackDesktopMenu" });
        FollowSystemTheme();
    }

    public void Show(IReadOnlyList<MenuEntry> entries)
    {
        if (showing) return;
        showing = true;

        var actions = new Dictionary<int, Action>();
        // Ids start at 1 because, with TPM_RETURNCMD, a return of 0 means the menu was dismissed
        // without a choice.
        var next = 1;
        var menu = Build(entries, actions, ref next);
        try
        {
            GetCursorPos(out var pos);
            // 沒有前景視窗時選單一點就關，MSDN 要求先把自家視窗拉到前景。
            SetForegroundWindow(Handle);
            // TPM_RETURNCMD with TPM_NONOTIFY returns the chosen id instead of posting WM_COMMAND,
            // so the action runs here after the menu has closed.
            var cmd = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_NONOTIFY | TPM_RIGHTBUTTON, pos.X, pos.Y, Handle, 0);
            PostMessage(Handle, WM_NULL, 0, 0);
            // If the action throws, finally still destroys the menu and clears showing.
            if (cmd > 0 && actions.TryGetValue(cmd, out var act)) act();
        }
        finally
        {
            // DestroyMenu also destroys the submenus attached with MF_POPUP, so only the top
            // handle is freed here.
            DestroyMenu(menu);
            showing = false;
        }
    }

    /// <summary>
    /// Recurses into Children with the same next counter, so ids stay unique across the whole tree:
    /// items A, B (children C, D), E get A=1, C=2, D=3, E=4, while B gets no id and its submenu
    /// handle takes that slot.
    /// </summary>
    private static nint Build(IReadOnlyList<MenuEntry> entries, Dictionary<int, Action> actions, ref int next)
    {
        var menu = CreatePopupMenu();
        foreach (var entry in entries)
        {
            if (entry.Separator) { AppendMenuW(menu, MF_SEPARATOR, 0, null); continue; }

            var flags = MF_STRING;
            if (!entry.Enabled) flags |= MF_GRAYED;
            if (entry.Checked) flags |= MF_CHECKED;
            // 標題裡的 & 在選單裡會被當成助記鍵、顯示成底線，要寫成 &&。
            var text = entry.Text.Replace("&", "&&");

            if (entry.Children is { Count: > 0 })
            {
                var sub = Build(entry.Children, actions, ref next);
                AppendMenuW(menu, flags | MF_POPUP, (nuint)sub, text);
                continue;
            }

            // Leaf entries without Click still take an id, so choosing one returns an id that
            // finds nothing in actions.
            var id = next++;
            if (entry.Click is not null) actions[id] = entry.Click;
            AppendMenuW(menu, flags, (nuint)id, text);

            // 預設項目以粗體顯示。
            if (entry.Default) SetMenuDefaultItem(menu, (uint)id, 0);
        }
        return menu;
    }

    private static void FollowSystemTheme()
    {
        // 1903 起支援深色選單。
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362)) return;
        // Any exception, such as a missing uxtheme ordinal, is swallowed, so theming is
        // best-effort.
        try
        {
            SetPreferredAppMode(PreferredAppModeAllowDark);
            // 換深淺色主題後快取的選單資料也要再拿一次。
            FlushMenuThemes();
        }
        catch (Exception) { }
    }

    protected override void WndProc(ref Message m)
    {
        // 跟著系統切換深淺色。
        if (m.Msg == WM_SETTINGCHANGE) FollowSystemTheme();
        base.WndProc(ref m);
    }

    // Mono's X11 DestroyWindow takes every window for a control's and throws on this one; there
    // the handle is only released.
    public void Dispose() { if (OperatingSystem.IsWindows()) DestroyHandle(); else ReleaseHandle(); }
}
