/*
 * Records for group expense categories, plus name-only requests to create or rename one.
 */
namespace PrivaVio.Core.DTOs;

public record ExpenseCategoryDto(Guid Id, Guid GroupId, string Name, int SortOrder, bool IsArchived);

public record CreateCategoryRequest(string Name);

public record UpdateCategoryRequest(string Name);
