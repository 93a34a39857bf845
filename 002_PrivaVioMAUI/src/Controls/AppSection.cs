namespace PrivaVio.MAUI.Controls;

// The sections of the app navbar; each page declares which section it
// belongs to.
public enum AppSection
{
    /// <summary>
    /// None is for pages that belong to no navbar section.
    /// </summary>
    None,
    Dashboard,
    Groups,
    Settings
}
