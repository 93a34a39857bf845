/*
 * Holds the app's palette as shared read-only colours, parsed once from hex strings; Avatar,
 * InputField and the navigation bar set up in App read them directly instead of defining their
 * own.
 */
namespace PrivaVio.MAUI.Controls;

/// <summary>The app's colours: deep teal and vibrant coral on light neutrals (the same values as the e-mails).</summary>
public static class Brand
{
    public static readonly Color DeepTeal = Color.FromArgb("#005B6A");
    public static readonly Color TealTint = Color.FromArgb("#E6F0F2");
    public static readonly Color VibrantCoral = Color.FromArgb("#FF6F61");
    public static readonly Color CoralPressed = Color.FromArgb("#C94A3E");
    public static readonly Color CoralTint = Color.FromArgb("#FDECE4");
    public static readonly Color Charcoal = Color.FromArgb("#333333");
    public static readonly Color TextSecondary = Color.FromArgb("#6C757D");
    public static readonly Color LightGrey = Color.FromArgb("#E9ECEF");
    public static readonly Color OffWhite = Color.FromArgb("#F8F9FA");
    public static readonly Color Surface = Colors.White;
    public static readonly Color Success = Color.FromArgb("#2E7D32");
    public static readonly Color SuccessText = Color.FromArgb("#1E7B34");
    public static readonly Color SuccessTint = Color.FromArgb("#E8F5EC");
    /// <summary>
    /// Danger is what InputField uses for its error line and for the border of a field in error.
    /// </summary>
    public static readonly Color Danger = Color.FromArgb("#DC3545");
    public static readonly Color DangerTint = Color.FromArgb("#FCEBEC");
    /// <summary>
    /// This value and the three sidebar values below it have eight hex digits, which Color.FromArgb
    /// reads with an alpha part first, so they let what lies beneath show through.
    /// </summary>
    public static readonly Color Overlay = Color.FromArgb("#80000000");
    public static readonly Color SidebarDivider = Color.FromArgb("#33FFFFFF");
    public static readonly Color SidebarItemHover = Color.FromArgb("#14FFFFFF");
    public static readonly Color SidebarItemActive = Color.FromArgb("#26FFFFFF");
    public static readonly Color SidebarTextMuted = Color.FromArgb("#CFE3E6");
}
