using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

public interface IBalanceCalculator
{
    /// <summary>
    /// Calculates net balances for users based on expenses and settlements.
    /// Returns a dictionary of UserId → Balance (positive = owed to them, negative = they owe).
    /// </summary>
    Dictionary<Guid, decimal> CalculateBalances(List<ExpenseDto> expenses, List<SettlementDto> settlements);

    /// <summary>
    /// Generates minimum settlement suggestions to clear all balances.
    /// </summary>
    List<SettlementSuggestionDto> GenerateSettlementSuggestions(
        Dictionary<Guid, decimal> balances,
        Dictionary<Guid, string> userNames,
        IReadOnlyDictionary<Guid, IReadOnlyList<Guid>>? settleWith = null);
}
