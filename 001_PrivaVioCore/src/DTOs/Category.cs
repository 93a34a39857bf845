using System.ComponentModel.DataAnnotations;

namespace PrivaVio.Core.DTOs;

// ---------------------------------------------------------------------------
// Category — per-group expense/coin/timer category catalogue (M40)
// ---------------------------------------------------------------------------

public record ExpenseCategoryDto(Guid Id, Guid GroupId, string Name, int SortOrder, bool IsArchived);


/// <summary>
/// Only Name is sent; Id, GroupId, SortOrder and IsArchived from ExpenseCategoryDto are absent
/// here.
/// </summary>
public record CreateCategoryRequest(string Name);


/// <summary>
/// A rename carries just the new Name.
/// </summary>
public record UpdateCategoryRequest(string Name);
