/*
 * Describes one item of the native popup menu; NativeMenu reads these init-only values to build
 * the menu, and Line() yields a separator-only entry.
 */
namespace OBSTrackDesktop;

/// <summary>原生選單上的一筆項目。</summary>
internal sealed class MenuEntry
{
    public string Text { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public bool Checked { get; init; }
    public bool Separator { get; init; }

    /// <summary>以粗體顯示的預設項目。</summary>
    public bool Default { get; init; }

    public Action? Click { get; init; }
    public List<MenuEntry>? Children { get; init; }

    public static MenuEntry Line() => new() { Separator = true };
}
