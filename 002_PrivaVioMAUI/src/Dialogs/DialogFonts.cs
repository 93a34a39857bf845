namespace PrivaVio.MAUI.Dialogs;

/// <summary>The registered font aliases.</summary>
public static class FontFamilies
{
    public const string Regular = "InterRegular";
    public const string Medium = "InterMedium";
    public const string Icons = "Lucide";
}

/// <summary>Glyphs of the icon font.</summary>
public static class IconFont
{
    public const string Remove = "\uE18E";
}
