namespace PrivaVio.Core.DTOs;

// ============================================================
// EXPENSE LIST RESPONSE DTO
// ============================================================
public record ExpenseListDto(
    List<ExpenseSummaryDto> Expenses,
    int Count,
    decimal Total,
    decimal MyPaid,
    decimal MyShare,
    // Number of pending expenses that still need review
    int PendingCount = 0
);
