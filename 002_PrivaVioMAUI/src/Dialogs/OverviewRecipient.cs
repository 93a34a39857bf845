using PrivaVio.MAUI.Services;
using Microsoft.Maui.Controls.Shapes;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>
/// One person listed in an expense overview, with photo and an optional reason they can't be picked.
/// </summary>
public sealed record OverviewRecipient(Guid UserId, string Name, string Email,
    ImageSource Photo, bool IsMe, bool IsManaged = false, string? Unavailable = null);
