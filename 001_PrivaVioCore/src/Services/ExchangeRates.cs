using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace PrivaVio.Core.Services;

/// <summary>
/// The currencies an expense can be recorded in, and the arithmetic that turns one into another
/// without the pieces stopping to add up. A rate is always kept relative to EUR – the base the
/// European Central Bank publishes against – so any pair converts by dividing through it.
/// </summary>
public static class ExchangeRates
{
    /// <summary>The source name of ECB's daily reference rates.</summary>
    public const string Ecb = "ecb";

    /// <summary>The source name of a rate entered by hand.</summary>
    public const string Manual = "manual";

    /// <summary>The decimals a cross rate is rounded to.</summary>
    public const int RateDecimals = 8;

    /// <summary>
    /// What an expense can be recorded in: ECB's daily set, plus BGN, whose rate to EUR is fixed.
    /// </summary>
    public static readonly IReadOnlyList<string> ExpenseCurrencies =
    [
        "EUR", "AUD", "BGN", "BRL", "CAD", "CHF", "CNY", "CZK", "DKK", "GBP", "HKD", "HUF",
        "IDR", "ILS", "INR", "ISK", "JPY", "KRW", "MXN", "MYR", "NOK", "NZD", "PHP", "PLN",
        "RON", "SEK", "SGD", "THB", "TRY", "USD", "ZAR",
    ];

    /// <summary>Currencies with a fixed rate per EUR, EUR itself included.</summary>
    public static readonly IReadOnlyDictionary<string, decimal> FixedPerEur = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
    {
        ["EUR"] = 1m,
        ["BGN"] = 1.95583m, // the lev's fixed conversion rate to the euro
    };

    /// <summary>
    /// Built once from the list above, ignoring case, so a lookup does not walk the list on every
    /// call.
    /// </summary>
    private static readonly HashSet<string> Codes = new(ExpenseCurrencies, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null, empty or blank input is rejected here, and surrounding spaces are tolerated, so " usd
    /// " passes.
    /// </summary>
    public static bool IsExpenseCurrency(string code) =>
        !string.IsNullOrWhiteSpace(code) && Codes.Contains(code.Trim());

    /// <summary>
    /// Throws on null; callers should check the code with the method above first.
    /// </summary>
    public static string Normalize(string code) => code.Trim().ToUpperInvariant();

    /// <summary>
    /// The rate from one currency to another – both given per EUR – rounded to
    /// <see cref="RateDecimals"/>.
    /// </summary>
    public static decimal CrossRate(decimal fromPerEur, decimal toPerEur)
    {
        // A zero or negative rate would divide by zero or flip signs, so both are rejected; the
        // parameter named is always the first, even when the second is at fault.
        if (fromPerEur <= 0 || toPerEur <= 0) throw new ArgumentOutOfRangeException(nameof(fromPerEur));
        // Example: USD at 1.17 per EUR and BGN at 1.95583 per EUR give 1.95583 / 1.17 ≈ 1.67164957
        // BGN per USD.
        return Math.Round(toPerEur / fromPerEur, RateDecimals, MidpointRounding.AwayFromZero);
    }

    /// <summary>One amount at one rate, to cents, half away from zero.</summary>
    public static decimal Convert(decimal amount, decimal rate) =>
        Math.Round(amount * rate, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Shares converted as one piece, so they sum to the converted total instead of to within a
    /// cent per row – balance math stays exact in the payment currency, not just approximate.
    /// </summary>
    public static List<decimal> ConvertShares(IReadOnlyList<decimal> shares, decimal rate, decimal convertedTotal)
    {
        var exact = shares.Select(s => s * rate).ToList();
        var rounded = exact.Select(x => Math.Round(x, 2, MidpointRounding.AwayFromZero)).ToList();
        // The gap between the target total and the sum of rounded shares, in whole cents; for
        // example a target of 10.00 against rounded shares summing to 9.98 gives +2.
        var cents = (int)Math.Round((convertedTotal - rounded.Sum()) * 100);
        // Nothing to correct, or no shares to take a correction, so the rounded values are
        // returned as they are.
        if (cents == 0 || rounded.Count == 0) return rounded;

        var step = cents > 0 ? 0.01m : -0.01m;
        // Adding cents goes first to the shares rounded down the most, and taking cents goes first
        // to those rounded up the most; ties go to the larger exact share.
        var order = Enumerable.Range(0, rounded.Count)
            .OrderByDescending(i => cents > 0 ? exact[i] - rounded[i] : rounded[i] - exact[i])
            .ThenByDescending(i => exact[i])
            .ToList();
        var remaining = Math.Abs(cents);
        var sweeps = order.Count * (remaining + 1);
        // A negative share sums against the total, so the sweep must not push a share below zero.
        for (var i = 0; remaining > 0 && i < sweeps; i++)
        {
            // Wraps round the order, so a gap larger than the number of shares keeps cycling; the
            // loop bound stops it when every share is already at zero.
            var k = order[i % order.Count];
            if (step < 0 && rounded[k] <= 0) continue;
            rounded[k] += step;
            remaining--;
        }
        return rounded;
    }

    /// <summary>
    /// ECB's <c>eurofxref-daily.xml</c>: <c>&lt;Cube time="2026-07-09"&gt;&lt;Cube currency="USD" rate="1.17"/&gt;</c>
    /// under nested date Cubes. Each rate is yielded with its day, as units of the currency per EUR.
    /// </summary>
    public static IEnumerable<(DateOnly Date, string Currency, decimal PerEur)> ParseEcb(string xml)
    {
        // Throws on malformed XML; the caller decides what a failed download means.
        var doc = XDocument.Parse(xml);
        // Matches on local name, so the ECB namespaces do not have to be spelled out.
        foreach (var day in doc.Descendants().Where(e => e.Name.LocalName == "Cube" && e.Attribute("time") is not null))
        {
            // A day whose date does not parse is skipped whole instead of failing the rest of the
            // file.
            if (!DateOnly.TryParseExact(day.Attribute("time")!.Value, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                continue;
            foreach (var rate in day.Elements().Where(e => e.Name.LocalName == "Cube"))
            {
                var currency = rate.Attribute("currency")?.Value;
                var value = rate.Attribute("rate")?.Value;
                // Rows without a three-letter code or a rate are skipped; zero, negative and
                // unreadable rates are dropped below.
                if (currency is not { Length: 3 } || value is null) continue;
                if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var perEur) && perEur > 0)
                    yield return (date, currency.ToUpperInvariant(), perEur);
            }
        }
    }
}
