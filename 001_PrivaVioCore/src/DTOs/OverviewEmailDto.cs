namespace PrivaVio.Core.DTOs;

/// <summary>Request to send a balance-overview email.</summary>
/// <param name="RecipientUserIds">Users the overview email is sent to.</param>
/// <param name="From">Optional lower bound on the activity period.</param>
/// <param name="To">Optional upper bound on the activity period.</param>
/// <param name="IncludeExpenses">Whether to include expense line items.</param>
/// <param name="Message">Optional note from the sender.</param>
/// <param name="CopyToManagers">When true, also send a copy to the managers.</param>
public record SendOverviewEmailRequest(
    List<Guid> RecipientUserIds,
    DateTime? From = null,
    DateTime? To = null,
    bool IncludeExpenses = true,
    string? Message = null,
    bool CopyToManagers = false);

/// <summary>Preview of a rendered overview email.</summary>
public record OverviewEmailPreviewDto(string Subject, string Html);
