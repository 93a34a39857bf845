using System.Collections.Generic;

namespace PrivaVio.Core.DTOs;

/// <summary>One catalog plan, flattened for the frontend's plan picker.</summary>
public record PlanDto(
    string Plan,
    string Kind,
    decimal PriceEur,
    string Interval,
    bool Recurring,
    bool WebOnly,
    bool PerGroup,
    int? DurationMonths,
    bool CheckoutAvailable);

/// <summary>Drives the frontend's plan picker.</summary>
public record BillingConfigDto(
    List<PlanDto> Plans,
    bool CheckoutEnabled,
    string? PaddleClientToken,
    string PaddleEnvironment);
