namespace PrivaVio.Core.DTOs;

/// <summary>
/// Request to copy an existing group into a new group.
/// </summary>
public record CopyGroupRequest(
    string Name,
    DateTime? StartDate = null,
    DateTime? EndDate = null,
    decimal? Budget = null,
    bool IncludeParticipantsWithoutApp = true,
    bool ArchiveCurrent = false
);
