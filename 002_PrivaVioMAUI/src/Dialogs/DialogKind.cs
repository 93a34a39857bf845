namespace PrivaVio.MAUI.Dialogs;

/// <summary>What a dialog is about; picks the badge shown beside its title (None shows none).</summary>
public enum DialogKind { None, Info, Question, Success, Warning, Error, Danger, Destructive }
