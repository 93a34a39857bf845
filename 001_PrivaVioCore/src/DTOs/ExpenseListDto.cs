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
    // عدد الفواتير المعلقة المطلوب مراجعتها
    int PendingCount = 0
);
