namespace PrivaVio.MAUI.Dialogs;

/// <summary>A button row entry to show on a dialog.</summary>
/// <param name="Key">Value returned when the dialog closes with this button (e.g. "delete").</param>
/// <param name="Text">Button label.</param>
/// <param name="Role">Styling role.</param>
/// <param name="OnClickAsync">
/// Optional handler run when the button is tapped — the dialog stays open and
/// resolves only when it returns <c>true</c>. Returning <c>false</c> keeps it open for fixing
/// input (e.g. validation errors, the API call failed).
/// </param>
public sealed record DialogButton(string Key, string Text, DialogButtonRole Role = DialogButtonRole.Secondary,
    Func<Task<bool>>? OnClickAsync = null);
