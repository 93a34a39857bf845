namespace PrivaVio.Core.Services;

using System.Net;

/// <summary>
/// The re-engagement email that warns the user their account will be deleted for inactivity.
///
/// Same brand shell as the group-invite mail (Teal panel, Coral CTA, header image, Poppins/Inter),
/// so the mail reads as part of the same product as the links it carries.
/// </summary>
public static class InactivityEmailBuilder
{
    // Brand kit (docs/website/brand/brand-kit-interactive.html - the source of truth).
    private const string Teal       = "#005B6A";
    private const string Coral      = "#FF6F61";
    private const string Charcoal   = "#333333";
    private const string Muted      = "#6C757D";
    private const string OffWhite   = "#F8F9FA";
    private const string LightGrey  = "#E9ECEF";
    private const string HeadingFont = "'Poppins','Segoe UI',Roboto,Helvetica,Arial,sans-serif";   // live site loads Poppins
    private const string BodyFont    = "'Inter','Segoe UI',Roboto,Helvetica,Arial,sans-serif";     // live site loads Inter

    // One deep link for the CTA and the fallback URL.
    public static string LoginUrl(string publicBaseUrl) => publicBaseUrl.TrimEnd('/') + "/app/#/login";

    /// <summary>
    /// Shares its text table with the invite mail, so every language must define the inactive_*
    /// keys as well as the invite_ and confirm_ keys this email reuses.
    /// </summary>
    public static string BuildSubject(string language) => EmailTexts.For(language)["inactive_subject"];

    /// <summary>
    /// The deletion date in the recipient's own language ("5 August 2026" / "5 de agosto de 2026").
    /// Invariant formatting would print English month names regardless of the email's language.
    /// </summary>
    public static string FormatDate(DateTime date, string language)
    {
        // The language is normalized first so that CultureInfo receives a code that EmailTexts
        // also accepts, keeping the month names in the same language as the body text.
        var code = EmailTexts.Normalize(language);
        System.Globalization.CultureInfo culture;
        // GetCultureInfo throws for a name it doesn't know. Falling back to invariant still yields
        // a date, with English month names, rather than failing the send.
        try { culture = System.Globalization.CultureInfo.GetCultureInfo(code); }
        catch (Exception) { culture = System.Globalization.CultureInfo.InvariantCulture; }
        // "d MMMM yyyy" reads as a full sentence in es ("5 de agosto de 2026") and en alike.
        return date.ToString("d MMMM yyyy", culture);
    }

    public static string BuildHtml(string displayName, string email, DateTime deletionDate,
                                   string publicBaseUrl, string language)
    {
        // Texts and the html lang attribute both derive from the same input, so they stay in
        // agreement.
        var t = EmailTexts.For(language);
        var lang = EmailTexts.Normalize(language);
        var baseUrl = publicBaseUrl.TrimEnd('/');
        // LoginUrl trims again, so passing the already trimmed base is harmless.
        var loginUrl = LoginUrl(baseUrl);
        var date = FormatDate(deletionDate, language);
        // The inactive_body text must contain a {0} placeholder. The date is inserted before
        // encoding, and the whole notice is encoded as one piece.
        var notice = string.Format(t["inactive_body"], date);
        var year = DateTime.UtcNow.Year;

        // In a $$ raw string a single brace stays literal and only {{...}} interpolates, so the
        // markup can't break the template. Every user or translated value goes through E.
        return $$"""
            <!DOCTYPE html>
            <html lang="{{lang}}">
            <head>
            <meta charset="utf-8"/>
            <meta name="viewport" content="width=device-width, initial-scale=1"/>
            <meta name="color-scheme" content="light"/>
            <title>{{E(t["inactive_subject"])}}</title>
            </head>
            <body style="margin:0;padding:0;background:{{OffWhite}};font-family:{{BodyFont}};color:{{Charcoal}};-webkit-text-size-adjust:100%;">
            <div style="display:none;max-height:0;overflow:hidden;opacity:0;">{{E(notice)}}</div>
            <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="background:{{OffWhite}};">
            <tr><td align="center" style="padding:24px 12px;">
            <table role="presentation" width="560" cellspacing="0" cellpadding="0" style="width:100%;max-width:560px;">
            <tr><td style="background:{{Teal}};border-radius:12px 12px 0 0;padding:24px 32px;">
              <img src="{{E(baseUrl)}}/images/logo-light.png" width="150" alt="PrivaVio"
                   style="display:block;border:0;width:150px;height:auto;color:#FFFFFF;font:700 24px {{HeadingFont}};"/>
            </td></tr>
            <tr><td style="background:#FFFFFF;border:1px solid {{LightGrey}};border-top:0;border-radius:0 0 12px 12px;padding:32px;">
              <h1 style="margin:0 0 12px;font:700 24px/1.3 {{HeadingFont}};color:{{Charcoal}};">{{E(t["inactive_heading"])}}</h1>
              <p style="margin:0 0 12px;font:400 16px/1.6 {{BodyFont}};color:{{Charcoal}};">{{E(string.Format(t["confirm_greeting"], displayName))}}</p>
              <p style="margin:0 0 12px;font:400 16px/1.6 {{BodyFont}};color:{{Charcoal}};">{{E(notice)}}</p>
              <p style="margin:0 0 24px;font:400 16px/1.6 {{BodyFont}};color:{{Charcoal}};">{{E(t["inactive_keep"])}}</p>
              <table role="presentation" cellspacing="0" cellpadding="0" style="margin:0 auto 16px;">
              <tr><td align="center" style="border-radius:12px;background:{{Coral}};">
                <a href="{{E(loginUrl)}}" style="display:inline-block;padding:14px 28px;font:600 16px {{BodyFont}};color:#FFFFFF;text-decoration:none;border-radius:12px;">{{E(t["inactive_button"])}}</a>
              </td></tr></table>
              <p style="margin:0;font:400 14px/1.6 {{BodyFont}};color:{{Muted}};">{{E(t["inactive_after"])}}</p>
              <p style="margin:24px 0 0;font:400 12px/1.5 {{BodyFont}};color:{{Muted}};">
                {{E(t["invite_paste"])}}<br/>
                <a href="{{E(loginUrl)}}" style="color:{{Teal}};word-break:break-all;">{{E(loginUrl)}}</a>
              </p>
            </td></tr>
            <tr><td style="padding:20px 32px;text-align:center;font:400 12px/1.6 {{BodyFont}};color:{{Muted}};">
              {{E(string.Format(t["reset_sent_to"], email))}}<br/>
              © {{year}} PrivaVio · {{E(t["invite_footer"])}}
            </td></tr>
            </table>
            </td></tr>
            </table>
            </body>
            </html>
            """;
    }

    /// <summary>
    /// Encodes quotes as well as angle brackets, so the same helper is fit for both attribute
    /// values and text.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value);
}
