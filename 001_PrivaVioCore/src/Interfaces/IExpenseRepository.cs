/*
 * Data access contract for group expenses; participant rows are swapped as a whole set through
 * ReplaceParticipantsAsync, since no method edits a single participant.
 */
using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Interfaces;

public interface IExpenseRepository
{
    Task<Expense?> GetByIdAsync(Guid id);
    Task<Expense?> GetByIdWithParticipantsAsync(Guid id); // load participants and payer with expense
    Task<List<Expense>> GetGroupExpensesAsync(Guid groupId);
    Task<Expense> CreateAsync(Expense expense);
    Task UpdateAsync(Expense expense);
    Task ReplaceParticipantsAsync(Expense expense, IEnumerable<ExpenseParticipant> participants);
    Task DeleteAsync(Guid id);
    Task<int> GetTransactionCountForGroupAsync(Guid groupId); // for freemium validation
    Task<int> GetExpenseCountForGroupAsync(Guid groupId);
}
