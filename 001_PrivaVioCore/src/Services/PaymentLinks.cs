using System.Globalization;

namespace PrivaVio.Core.Services;

/// <summary>Member's own payment provider link on a debt.
/// The SPA shows the link and, for the providers listed here, builds the prefilled
/// payment URL from the exact amount. No provider API, no app link.</summary>
public static class PaymentLinks
{
    public const int MaxLength = 300;

    /// <summary>The https part; an address without a scheme gets one. Returns the
    /// normalized address or the reason why it is rejected.</summary>
    public static (string? Link, string? Error) Normalize(string? input)
    {
        // Null, empty and whitespace all mean the link is removed: (null, null) is success, not an
        // error.
        var link = input?.Trim() ?? string.Empty;
        if (link.Length == 0) return (null, null);              // link deleted

        if (!link.Contains("://", StringComparison.Ordinal)) link = "https://" + link;
        if (link.Length > MaxLength)
            return (null, $"The link can be at most {MaxLength} characters.");

        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrEmpty(uri.Host) || !uri.Host.Contains('.')
            || !string.IsNullOrEmpty(uri.UserInfo))              // no user:pass@ trickery
            return (null, "Enter a web link that starts with https://.");

        // The own site is not a payment link: with it the button would
        // launch the app instead of a payment provider.
        if (uri.Host.EndsWith("ledger-app.example", StringComparison.OrdinalIgnoreCase))
            return (null, "Enter the link of your own payment service.");

        // Uri.ToString returns the normalized form, e.g. a lowercased host, which may differ from
        // the input text.
        return (uri.ToString(), null);
    }

    /// <summary>The link with the exact amount filled in, for the providers that
    /// take it in the address (PayPal, bunq). Others get the plain link.</summary>
    public static string WithAmount(string link, decimal amount, string currency, string? description = null)
    {
        // An unparsable link or a zero or negative amount leaves the link unchanged.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || amount <= 0m) return link;

        var host = uri.Host.ToLowerInvariant();
        var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Invariant culture and two decimals: 12.5 becomes "12.50", never "12,50".
        var amountText = amount.ToString("0.00", CultureInfo.InvariantCulture);

        // Only a single-segment path is a plain profile; a link already holding an amount is left
        // as is.
        if ((host is "paypal.me" or "www.paypal.me") && segments.Length == 1)
            return $"https://paypal.me/{segments[0]}/{amountText}{currency.ToUpperInvariant()}";

        // bunq gets the amount only in euros; other currencies fall through to the plain link.
        if ((host is "bunq.me" or "www.bunq.me") && segments.Length == 1
            && currency.Equals("EUR", StringComparison.OrdinalIgnoreCase))
        {
            // The note is escaped as one path segment, so a "/" in it cannot add segments.
            var note = string.IsNullOrWhiteSpace(description) ? string.Empty : "/" + Uri.EscapeDataString(description.Trim());
            return $"https://bunq.me/{segments[0]}/{amountText}{note}";
        }

        return link;
    }

    /// <summary>The service name shown for the link. Unknown
    /// providers show their own domain as the service name.</summary>
    public static string ServiceName(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) return link;

        var host = uri.Host.ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal)) host = host[4..];

        return host switch
        {
            "paypal.me" => "PayPal",
            "bunq.me" => "bunq",
            "revolut.me" => "Revolut",
            "tikkie.me" => "Tikkie",
            _ => host,
        };
    }
}
