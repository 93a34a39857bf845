namespace PrivaVio.Core.DTOs;

/// <summary>
/// Exchange rate DTO (currency conversion rate, base/quote/rate/effective_date/source)
/// </summary>
public record ExchangeRateDto(
    string From,                // Source currency code (e.g., THB, USD)
    string To,                  // Target currency code (e.g., THB, USD)
    decimal Rate,               // Exchange rate (1 From = Rate To)
    DateTime Date,              // Rate effective date
    string Source               // Data source (e.g., ECB, Yahoo, Manual)
);
