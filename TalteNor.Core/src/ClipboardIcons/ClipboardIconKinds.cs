/*
 * Names three sets of clipboard icon values: kinds of clipboard content, user-interface icons, and
 * the four SVG path command kinds, which are move, line, cubic curve and close.
 */
namespace TalteNor.Core.ClipboardIcons;

public enum ClipboardContentIconKind
{
    Text,
    Link,
    File,
    Folder,
    Audio,
    Video,
    Image,
}

public enum ClipboardUiIconKind
{
    Clipboard,
    All,
    Pin,
    Settings,
    Close,
    Expand,
    Collapse,
    Check,
    Add,
    Minus,
    Down,
    Delete,
    Tag,
    Favorite,
    More,
    Copy,
    Search,
    Left,
    Right,
    Edit,
    Open,
    Paste,
    Save,
    Info,
}

public enum ClipboardSvgPathCommandKind
{
    MoveTo,
    LineTo,
    CubicBezierTo,
    Close,
}
