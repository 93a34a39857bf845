/*
 * Builds the subject and the HTML body of a group-invitation email from localized strings that
 * EmailTexts supplies for the recipient's language. BuildHtml derives the invite and download
 * links from the public base URL and fills a table-based layout with inline styles. Each caller
 * value is HTML-encoded through E before it goes into the markup. The intro sentence is the one
 * exception: it is assembled from encoded pieces plus strong tags and inserted as is. StripTags
 * turns that intro back into plain text for the hidden preview line, which is then encoded again.
 */
namespace PrivaVio.Core.Services;

using System.Net;
using System.Text.RegularExpressions;

/// <summary>
/// The group-invitation email: a Teal brand panel, a dashed-Teal invite code on a tinted tile,
/// and one Coral button.
/// </summary>
public static class InvitationEmailBuilder
{
    // Brand kit (docs/website/brand/brand-kit-interactive.html — the source of truth).
    private const string Teal       = "#005B6A";
    private const string TealTint   = "#E6F0F2";   // teal/10, the code tile
    private const string Coral      = "#FF6F61";
    private const string Charcoal   = "#333333";
    private const string Muted      = "#6C757D";
    private const string OffWhite   = "#F8F9FA";
    private const string LightGrey  = "#E9ECEF";   // card border
    private const string HeadingFont = "'Poppins','Segoe UI',Roboto,Helvetica,Arial,sans-serif";   // live site loads Poppins
    private const string BodyFont    = "'Inter','Segoe UI',Roboto,Helvetica,Arial,sans-serif";     // live site loads Inter

    /// <summary>
    /// A null language is passed straight to EmailTexts.For and EmailTexts.Normalize, which pick
    /// the strings and the html lang value.
    /// </summary>
    public static string BuildHtml(string inviteeEmail, string inviterName, string groupName,
                                   string inviteCode, string publicBaseUrl, string? language = null)
    {
        var t = EmailTexts.For(language);
        var lang = EmailTexts.Normalize(language);
        var baseUrl   = publicBaseUrl.TrimEnd('/');
        // The code is percent-encoded for the query string, so "AB CD" becomes "AB%20CD" and a
        // stray "&" cannot start a new parameter. E then encodes the whole URL for the href
        // attribute.
        var inviteUrl = baseUrl + "/invite.html?code=" + Uri.EscapeDataString(inviteCode);
        var downloadUrl = baseUrl + "/get-the-app.html";
        // The footer year comes from UTC, so a mail built around New Year may show the UTC year
        // instead of the recipient's local one.
        var year      = DateTime.UtcNow.Year;
        // The order matters. The template is encoded first, and then the encoded names wrapped in
        // strong tags are inserted as the {0} and {1} arguments. Encoding after formatting would
        // escape the strong tags, and skipping it would let a name carry markup.
        var intro     = string.Format(E(t["invite_body"]),
                                      "<strong>" + E(inviterName) + "</strong>",
                                      "<strong>" + E(groupName) + "</strong>");

        // This is a $$ raw string, so interpolation uses double braces and single braces stay
        // literal text. intro is inserted without E because it is already encoded.
        return $$"""
            <!DOCTYPE html>
            <html lang="{{lang}}">
            <head>
            <meta charset="utf-8"/>
            <meta name="viewport" content="width=device-width, initial-scale=1"/>
            <meta name="color-scheme" content="light"/>
            <title>{{E(t["invite_title"])}}</title>
            <link href="https://fonts.googleapis.com/css2?family=Inter:wght@400;500;600&amp;family=Poppins:wght@600;700&amp;display=swap" rel="stylesheet"/>
            </head>
            <body style="margin:0;padding:0;background:{{OffWhite}};font-family:{{BodyFont}};color:{{Charcoal}};-webkit-text-size-adjust:100%;">
            <div style="display:none;max-height:0;overflow:hidden;opacity:0;">{{E(StripTags(intro))}}</div>
            <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="background:{{OffWhite}};">
            <tr><td align="center" style="padding:24px 12px;">
            <table role="presentation" width="560" cellspacing="0" cellpadding="0" style="width:100%;max-width:560px;">
            <tr><td style="background:{{Teal}};border-radius:12px 12px 0 0;padding:24px 32px;">
              <img src="{{E(baseUrl)}}/images/logo-light.png" width="150" alt="PrivaVio"
                   style="display:block;border:0;width:150px;height:auto;color:#FFFFFF;font:700 24px {{HeadingFont}};"/>
            </td></tr>
            <tr><td style="background:#FFFFFF;border:1px solid {{LightGrey}};border-top:0;border-radius:0 0 12px 12px;padding:32px;">
              <h1 style="margin:0 0 12px;font:700 24px/1.3 {{HeadingFont}};color:{{Charcoal}};">{{E(t["invite_heading"])}}</h1>
              <p style="margin:0 0 12px;font:400 16px/1.6 {{BodyFont}};color:{{Charcoal}};">{{intro}}</p>
              <p style="margin:0 0 24px;font:400 15px/1.6 {{BodyFont}};color:{{Muted}};">{{E(t["invite_steps"])}}</p>
              <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="margin:0 0 24px;">
              <tr><td align="center" style="background:{{TealTint}};border:1px dashed {{Teal}};border-radius:12px;padding:16px;">
                <div style="font:500 12px {{BodyFont}};text-transform:uppercase;letter-spacing:0.08em;color:{{Muted}};margin-bottom:6px;">{{E(t["invite_code"])}}</div>
                <div style="font:700 28px {{HeadingFont}};letter-spacing:0.18em;color:{{Teal}};">{{E(inviteCode)}}</div>
              </td></tr></table>
              <table role="presentation" cellspacing="0" cellpadding="0" style="margin:0 auto 12px;">
              <tr><td align="center" style="border-radius:12px;background:{{Coral}};">
                <a href="{{E(inviteUrl)}}" style="display:inline-block;padding:14px 28px;font:600 16px {{BodyFont}};color:#FFFFFF;text-decoration:none;border-radius:12px;">{{E(t["invite_open"])}}</a>
              </td></tr></table>
              <p style="margin:0 0 4px;text-align:center;font:500 14px {{BodyFont}};">
                <a href="{{E(downloadUrl)}}" style="color:{{Teal}};text-decoration:underline;">{{E(t["invite_download"])}}</a>
              </p>
              <p style="margin:24px 0 0;font:400 12px/1.5 {{BodyFont}};color:{{Muted}};">
                {{E(t["invite_paste"])}}<br/>
                <a href="{{E(inviteUrl)}}" style="color:{{Teal}};word-break:break-all;">{{E(inviteUrl)}}</a>
              </p>
            </td></tr>
            <tr><td style="padding:20px 32px;text-align:center;font:400 12px/1.6 {{BodyFont}};color:{{Muted}};">
              {{E(string.Format(t["invite_sent_to"], inviteeEmail))}}<br/>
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
    /// The subject line, in the recipient's language.
    /// </summary>
    public static string BuildSubject(string groupName, string inviterName, string? language = null)
        => string.Format(EmailTexts.For(language)["invite_subject"], inviterName, groupName);

    /// <summary>
    /// WebUtility.HtmlEncode escapes &lt;, &gt;, &amp; and quotes, so a value can sit in element
    /// text or in a double-quoted attribute without ending either one.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value);

    /// <summary>
    /// Because the names were encoded earlier, a "&lt;" typed in a name reaches this point as
    /// "&amp;lt;" and is not removed. For example, "&lt;strong&gt;Ann &amp;amp; Bo&lt;/strong&gt;
    /// invited you" becomes "Ann &amp; Bo invited you".
    /// </summary>
    private static string StripTags(string html)
        => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", ""));
}
