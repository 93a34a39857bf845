using System.Globalization;
using System.Net;
using PrivaVio.Core.Localization;

namespace PrivaVio.Core.Services;

/// <summary>
/// Builds the reminder email that asks for the amount of an expense, in the
/// recipient's language. Pure string building: no I/O.
/// </summary>
public static class AmountReminderEmailBuilder
{
    // Colours and fonts mirror ConfirmationEmailBuilder.
    private const string Teal = "#005B6A";
    private const string Coral = "#FF6F61";
    private const string Charcoal = "#333333";
    private const string Muted = "#6C757D";
    private const string OffWhite = "#F8F9FA";
    private const string LightGrey = "#E9ECEF";
    private const string HeadingFont = "'Poppins','Segoe UI',Roboto,Helvetica,Arial,sans-serif";
    private const string BodyFont = "'Inter','Segoe UI',Roboto,Helvetica,Arial,sans-serif";

    /// <summary>The deep link the button points at: the group, the pending tab.</summary>
    public static string GroupUrl(string publicBaseUrl, Guid groupId) =>
        $"{publicBaseUrl.TrimEnd('/')}/app/#/g/{groupId}?pending=1";

    /// <summary>The subject line.</summary>
    public static string BuildSubject(string description, string language) =>
        string.Format(EmailTexts.For(language)["reminder_subject"], description);

    /// <summary>
    /// Builds the full HTML email body. Everything interpolated is untrusted
    /// user data, so it is HTML-encoded before it goes into the markup.
    /// </summary>
    public static string BuildHtml(
        string displayName,
        string email,
        string description,
        string groupName,
        DateTime expenseDate,
        decimal? estimate,
        string currency,
        string askedBy,
        Guid groupId,
        string publicBaseUrl,
        string language)
    {
        // Looked up once and passed to every text below, so the whole email reads in one language
        // with English filling any missing key.
        var t = EmailTexts.For(language);
        // The html lang attribute and the date and number culture both use this code, which is
        // always one with a file or "en", so a tag such as "nl-BE" formats as plain "nl".
        var code = EmailTexts.Normalize(language);
        // Dates and amounts follow the recipient's language, not the server's culture.
        var culture = Culture(code);
        // Trimmed once so the logo path never ends up with a double slash.
        var baseUrl = publicBaseUrl.TrimEnd('/');
        var groupUrl = GroupUrl(baseUrl, groupId);

        // The description is interpolated into prose here; the HTML encoding
        // below makes it safe there as well (quotes become entities inside text).
        var why = string.Format(
            t["reminder_body"], description, groupName, expenseDate.ToString("d MMMM yyyy", culture));

        // Who asked for the reminder. When empty, the paragraph is dropped
        // rather than left half-sentenced.
        var askedLine = string.IsNullOrWhiteSpace(askedBy)
            ? ""
            : $"<p style=\"margin:0 0 12px;font:600 16px/1.6 {BodyFont};color:{Teal};\">{E(string.Format(t["reminder_asked"], askedBy))}</p>";

        // A null estimate drops the paragraph entirely, while an estimate of zero still shows,
        // e.g. "€ 0.00".
        var estimateLine = estimate is { } amount
            ? $"<p style=\"margin:0 0 12px;font:400 16px/1.6 {BodyFont};color:{Charcoal};\">{E(string.Format(t["pending_estimate"], Money(amount, currency, culture)))}</p>"
            : "";

        // Every user value and every translated text passes through E, because a translation may
        // contain "&" or "<" too.
        return $$"""
<!DOCTYPE html>
<html lang="{{code}}">
<head>
<meta charset="utf-8"/>
<meta name="viewport" content="width=device-width, initial-scale=1"/>
<meta name="color-scheme" content="light"/>
<title>{{E(BuildSubject(description, language))}}</title>
</head>
<body style="margin:0;padding:0;background:{{OffWhite}};font-family:{{BodyFont}};color:{{Charcoal}};-webkit-text-size-adjust:100%;">
<div style="display:none;max-height:0;overflow:hidden;opacity:0;">{{E(why)}}</div>
<table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="background:{{OffWhite}};">
<tr><td align="center" style="padding:24px 12px;">
<table role="presentation" width="560" cellspacing="0" cellpadding="0" style="width:100%;max-width:560px;">
<tr><td style="background:{{Teal}};border-radius:12px 12px 0 0;padding:24px 32px;">
  <img src="{{E(baseUrl)}}/images/logo-light.png" width="150" alt="PrivaVio"
       style="display:block;border:0;width:150px;height:auto;color:#FFFFFF;font:700 24px {{HeadingFont}};"/>
</td></tr>
<tr><td style="background:#FFFFFF;border:1px solid {{LightGrey}};border-top:0;border-radius:0 0 12px 12px;padding:32px;">
  <h1 style="margin:0 0 12px;font:700 24px/1.3 {{HeadingFont}};color:{{Charcoal}};">{{E(t["reminder_heading"])}}</h1>
  <p style="margin:0 0 12px;font:400 16px/1.6 {{BodyFont}};color:{{Charcoal}};">{{E(string.Format(t["confirm_greeting"], displayName))}}</p>
  {{askedLine}}
  <p style="margin:0 0 12px;font:400 16px/1.6 {{BodyFont}};color:{{Charcoal}};">{{E(why)}}</p>
  {{estimateLine}}
  <table role="presentation" cellspacing="0" cellpadding="0" style="margin:12px auto 16px;">
  <tr><td align="center" style="border-radius:12px;background:{{Coral}};">
    <a href="{{E(groupUrl)}}" style="display:inline-block;padding:14px 28px;font:600 16px {{BodyFont}};color:#FFFFFF;text-decoration:none;border-radius:12px;">{{E(t["reminder_button"])}}</a>
  </td></tr></table>
  <p style="margin:0;font:400 14px/1.6 {{BodyFont}};color:{{Muted}};">{{E(t["reminder_off"])}}</p>
  <p style="margin:24px 0 0;font:400 12px/1.5 {{BodyFont}};color:{{Muted}};">
    {{E(t["invite_paste"])}}<br/>
    <a href="{{E(groupUrl)}}" style="color:{{Teal}};word-break:break-all;">{{E(groupUrl)}}</a>
  </p>
</td></tr>
<tr><td style="padding:20px 32px;text-align:center;font:400 12px/1.6 {{BodyFont}};color:{{Muted}};">
  {{E(string.Format(t["reset_sent_to"], email))}}<br/>
  © {{DateTime.UtcNow.Year}} PrivaVio · {{E(t["invite_footer"])}}
</td></tr>
</table>
</td></tr>
</table>
</body>
</html>
""";
    }

    /// <summary>Culture for formatting dates/amounts in the recipient's language.</summary>
    private static CultureInfo Culture(string lang)
    {
        // An unknown or malformed code makes GetCultureInfo throw a CultureNotFoundException, and
        // formatting falls back to the invariant culture instead of failing the email.
        try
        {
            return CultureInfo.GetCultureInfo(lang);
        }
        catch (Exception)
        {
            return CultureInfo.InvariantCulture;
        }
    }

    /// <summary>The currency symbol, a space and the amount in the recipient's number format.</summary>
    private static string Money(decimal amount, string currency, CultureInfo culture)
    {
        // An unknown currency code is shown as given, e.g. "XYZ 1,234.50", because the lookup
        // yields null for it.
        var symbol = SupportedLocales.GetCurrencySymbol(currency) ?? currency;
        // "N2" always prints two decimals with the culture's separators, so 1234.5 in "nl" reads
        // "1.234,50".
        return symbol + " " + amount.ToString("N2", culture);
    }

    /// <summary>
    /// Encodes the text for HTML, so "&lt;", "&gt;", "&amp;" and quotes become entities.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value);
}
