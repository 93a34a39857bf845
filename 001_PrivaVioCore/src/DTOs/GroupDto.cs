/*
 * Carries a group's details as an immutable record whose trailing parameters have defaults, so
 * callers can omit the invite code, image, dates, budget and balances.
 */
using System;

namespace PrivaVio.Core.DTOs;

public record GroupDto(
    Guid Id,
    string Name,
    string Description,
    string Currency,
    DateTime CreatedAt,
    int MemberCount,
    decimal TotalExpenses,
    bool IsArchived,
    string? InviteCode = null,
    string? ImageUrl = null,
    string Kind = "general",
    DateTime? StartDate = null,
    DateTime? EndDate = null,
    decimal? Budget = null,
    decimal MyBalance = 0m,
    decimal OpenAmount = 0m);
