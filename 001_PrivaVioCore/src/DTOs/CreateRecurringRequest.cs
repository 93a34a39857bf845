/*
 * Describes a recurring item; fields after StartDate are optional and default to null.
 */
namespace PrivaVio.Core.DTOs;
public record CreateRecurringRequest(string Kind, string Frequency, int Interval, DateTime StartDate, DateTime? EndDate = null, CreateExpenseRequest? Expense = null, Guid? FromUserId = null, Guid? ToUserId = null, decimal? Amount = null, string? Description = null);
