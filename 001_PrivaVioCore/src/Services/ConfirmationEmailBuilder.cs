using System.Net;

namespace PrivaVio.Core.Services;

/// <summary>
/// Builds the email-address confirmation email. The wording is chosen by the
/// visitor's language via the shared EmailTexts resource files, so a new
/// language is one more file and works here with no code change.
/// </summary>
public static class ConfirmationEmailBuilder
{
    /// <summary>How long a confirmation link works — kept in one place for the body.</summary>
    public const int ValidDays = 7;

    // Colours and fonts shared with AmountReminderEmailBuilder.
    private const string Teal = "#005B6A";
    private const string Coral = "#FF6F61";
    private const string Charcoal = "#333333";
    private const string Muted = "#6C757D";
    private const string OffWhite = "#F8F9FA";
    private const string LightGrey = "#E9ECEF";
    private const string HeadingFont = "'Poppins','Segoe UI',Roboto,Helvetica,Arial,sans-serif";
    private const string BodyFont = "'Inter','Segoe UI',Roboto,Helvetica,Arial,sans-serif";

    /// <summary>
    /// The page that confirms the address: the app's verify route, carrying the token.
    /// </summary>
    public static string ConfirmUrl(string publicBaseUrl, string token) =>
        publicBaseUrl.TrimEnd('/') + "/app/?token=" + Uri.EscapeDataString(token) + "#/verify";

    /// <summary>The subject line for the confirmation email.</summary>
    public static string BuildSubject(string language) =>
        EmailTexts.For(language)["confirm_subject"];

    /// <summary>
    /// Builds the full HTML email body in the visitor's language.
    /// </summary>
    public static string BuildHtml(
        string displayName,
        string email,
        string confirmUrl,
        string publicBaseUrl,
        string language)
    {
        // English backs any key this language's file lacks.
        var t = EmailTexts.For(language);
        // Goes into the lang attribute, and is always a language that has a file or "en".
        var code = EmailTexts.Normalize(language);
        // Without the trim, a base URL ending in "/" would give "//images" in the logo path.
        var baseUrl = publicBaseUrl.TrimEnd('/');

        // The confirm URL is encoded along with the rest; an "&" inside it becomes "&amp;" in the
        // href, and mail clients read it back as "&".
        return $$"""
<!DOCTYPE html>
<html lang="{{code}}">
<head>
<meta charset="utf-8"/>
<meta name="viewport" content="width=device-width, initial-scale=1"/>
<meta name="color-scheme" content="light"/>
<title>{{E(t["confirm_title"])}}</title>
</head>
<body style="margin:0;padding:0;background:{{OffWhite}};font-family:{{BodyFont}};color:{{Charcoal}};-webkit-text-size-adjust:100%;">
<div style="display:none;max-height:0;overflow:hidden;opacity:0;">{{E(t["confirm_body"])}}</div>
<table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="background:{{OffWhite}};">
<tr><td align="center" style="padding:24px 12px;">
<table role="presentation" width="560" cellspacing="0" cellpadding="0" style="width:100%;max-width:560px;">
<tr><td style="background:{{Teal}};border-radius:12px 12px 0 0;padding:24px 32px;">
  <img src="{{E(baseUrl)}}/images/logo-light.png" width="150" alt="PrivaVio"
       style="display:block;border:0;width:150px;height:auto;color:#FFFFFF;font:700 24px {{HeadingFont}};"/>
</td></tr>
<tr><td style="background:#FFFFFF;border:1px solid {{LightGrey}};border-top:0;border-radius:0 0 12px 12px;padding:32px;">
  <h1 style="margin:0 0 12px;font:700 24px/1.3 {{HeadingFont}};color:{{Charcoal}};">{{E(t["confirm_heading"])}}</h1>
  <p style="margin:0 0 12px;font:400 16px/1.6 {{BodyFont}};color:{{Charcoal}};">{{E(string.Format(t["confirm_greeting"], displayName))}}</p>
  <p style="margin:0 0 24px;font:400 16px/1.6 {{BodyFont}};color:{{Charcoal}};">{{E(t["confirm_body"])}}</p>
  <table role="presentation" cellspacing="0" cellpadding="0" style="margin:0 auto 16px;">
  <tr><td align="center" style="border-radius:12px;background:{{Coral}};">
    <a href="{{E(confirmUrl)}}" style="display:inline-block;padding:14px 28px;font:600 16px {{BodyFont}};color:#FFFFFF;text-decoration:none;border-radius:12px;">{{E(t["confirm_button"])}}</a>
  </td></tr></table>
  <p style="margin:0 0 12px;text-align:center;font:400 14px/1.5 {{BodyFont}};color:{{Muted}};">{{E(string.Format(t["confirm_expiry"], ValidDays))}}</p>
  <p style="margin:0 0 0;font:400 14px/1.6 {{BodyFont}};color:{{Muted}};">{{E(t["confirm_ignore"])}}</p>
  <p style="margin:24px 0 0;font:400 12px/1.5 {{BodyFont}};color:{{Muted}};">
    {{E(t["invite_paste"])}}<br/>
    <a href="{{E(confirmUrl)}}" style="color:{{Teal}};word-break:break-all;">{{E(confirmUrl)}}</a>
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

    /// <summary>
    /// Every value placed in the markup, including the translated texts, goes through this encoder.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value);
}
