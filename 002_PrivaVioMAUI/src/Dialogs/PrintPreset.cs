namespace PrivaVio.MAUI.Dialogs;

/// <summary>Optional print-preset configuration.</summary>
public sealed record PrintPreset(string? Kind = null, Guid? PersonId = null, Guid? ActivityId = null);
