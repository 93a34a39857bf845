/*
 * Builds the subject and inline-styled HTML body of a password-reset email from language-specific
 * text tables. ResetUrl produces the link that callers pass back into BuildHtml as resetUrl, where
 * it appears twice: once as the button and once as a plain link to paste. Every text and URL
 * placed in the markup goes through E, while the palette and font constants are inserted into the
 * style attributes as they stand.
 */
using System.Net;

namespace PrivaVio.Core.Services;

/// <summary>Builds the password-reset email — the user picks a new password.</summary>
public static class PasswordResetEmailBuilder
{
    // Brand palette.
    private const string Teal = "#005B6A";
    private const string Coral = "#FF6F61";
    private const string Charcoal = "#333333";
    private const string Muted = "#6C757D";
    private const string OffWhite = "#F8F9FA";
    private const string LightGrey = "#E9ECEF";

    /// <summary>
    /// These stacks use single quotes because they land inside double-quoted style attributes
    /// unencoded, so a double quote here would end the attribute.
    /// </summary>
    private const string HeadingFont = "'Poppins','Segoe UI',Roboto,Helvetica,Arial,sans-serif";
    private const string BodyFont = "'Inter','Segoe UI',Roboto,Helvetica,Arial,sans-serif";

    public static string ResetUrl(string publicBaseUrl, string token)
        => publicBaseUrl.TrimEnd('/') + "/app/?token=" + Uri.EscapeDataString(token) + "#/reset";

    /// <summary>
    /// The language passed here should match the one given to BuildHtml, since both read the same
    /// text table.
    /// </summary>
    public static string BuildSubject(string language) => EmailTexts.For(language)["reset_subject"];

    public static string BuildHtml(string displayName, string email,
        string resetUrl, string publicBaseUrl, int validMinutes, string language)
    {
        var texts = EmailTexts.For(language);

        // The normalized code goes only into the html lang attribute; the texts above are looked
        // up with the raw value.
        var lang = EmailTexts.Normalize(language);

        // Logo link is built on the public base URL.
        var logoUrl = $"{publicBaseUrl.TrimEnd('/')}/images/logo-light.png";
        var year = DateTime.UtcNow.Year;

        // Display name and email are formatted into their templates first and encoded afterwards,
        // so any markup in a user's name is escaped too.
        return $"""
        <!DOCTYPE html>
        <html lang="{lang}">
        <head>
        <meta charset="utf-8"/>
        <meta name="viewport" content="width=device-width, initial-scale=1"/>
        <meta name="color-scheme" content="light"/>
        <title>{E(texts["reset_title"])}</title>
        </head>
        <body style="margin:0;padding:0;background:{OffWhite};font-family:{BodyFont};color:{Charcoal};-webkit-text-size-adjust:100%;">
        <div style="display:none;max-height:0;overflow:hidden;opacity:0;">{E(texts["reset_body"])}</div>
        <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="background:{OffWhite};">
        <tr><td align="center" style="padding:24px 12px;">
        <table role="presentation" width="560" cellspacing="0" cellpadding="0" style="width:100%;max-width:560px;">
        <tr><td style="background:{Teal};border-radius:12px 12px 0 0;padding:24px 32px;">
          <img src="{E(logoUrl)}" width="150" alt="PrivaVio"
               style="display:block;border:0;width:150px;height:auto;color:#FFFFFF;font:700 24px {HeadingFont};"/>
        </td></tr>
        <tr><td style="background:#FFFFFF;border:1px solid {LightGrey};border-top:0;border-radius:0 0 12px 12px;padding:32px;">
          <h1 style="margin:0 0 12px;font:700 24px/1.3 {HeadingFont};color:{Charcoal};">{E(texts["reset_heading"])}</h1>
          <p style="margin:0 0 12px;font:400 16px/1.6 {BodyFont};color:{Charcoal};">{E(string.Format(texts["reset_greeting"], displayName))}</p>
          <p style="margin:0 0 24px;font:400 16px/1.6 {BodyFont};color:{Charcoal};">{E(texts["reset_body"])}</p>
          <table role="presentation" cellspacing="0" cellpadding="0" style="margin:0 auto 16px;">
          <tr><td align="center" style="border-radius:12px;background:{Coral};">
            <a href="{E(resetUrl)}" style="display:inline-block;padding:14px 28px;font:600 16px {BodyFont};color:#FFFFFF;text-decoration:none;border-radius:12px;">{E(texts["reset_button"])}</a>
          </td></tr></table>
          <p style="margin:0 0 12px;text-align:center;font:400 14px/1.5 {BodyFont};color:{Muted};">{E(string.Format(texts["reset_expiry"], validMinutes))}</p>
          <p style="margin:0 0 0;font:400 14px/1.6 {BodyFont};color:{Muted};">{E(texts["reset_ignore"])}</p>
          <p style="margin:24px 0 0;font:400 12px/1.5 {BodyFont};color:{Muted};">
            {E(texts["invite_paste"])}<br/>
            <a href="{E(resetUrl)}" style="color:{Teal};word-break:break-all;">{E(resetUrl)}</a>
          </p>
        </td></tr>
        <tr><td style="padding:20px 32px;text-align:center;font:400 12px/1.6 {BodyFont};color:{Muted};">
          {E(string.Format(texts["reset_sent_to"], email))}<br/>
          © {year} PrivaVio · {E(texts["invite_footer"])}
        </td></tr>
        </table>
        </td></tr>
        </table>
        </body>
        </html>
        """;
    }

    /// <summary>
    /// HtmlEncode also escapes quotes, so one helper serves both element content and the
    /// double-quoted href and src values.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value);
}
