namespace PrivaVio.Core.DTOs;

/// <summary>Per-user net balance in a group.</summary>
public record BalanceDto(
    Guid   UserId,
    string UserName,
    decimal Balance);

/// <summary>A suggested payment to settle group debts.</summary>
public record SettlementSuggestionDto(
    Guid   FromUserId,
    string FromUserName,
    Guid   ToUserId,
    string ToUserName,
    decimal Amount);
