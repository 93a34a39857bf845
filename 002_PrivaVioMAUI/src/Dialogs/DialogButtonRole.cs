namespace PrivaVio.MAUI.Dialogs;

/// <summary>Styling role of a dialog button.</summary>
public enum DialogButtonRole { Primary, Secondary, Tertiary, Danger }
