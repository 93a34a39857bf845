/*
 * Renders the overview e-mail for one recipient of a group period: a subject line, an HTML body
 * laid out with nested tables and inline styles, and the SEPA QR images that go with it. Build and
 * BuildHtml both call PaymentQrs first and then hand the same dictionary to Render, so every QR
 * the body refers to comes from that one set; Build then ships the images as CID parts, while
 * BuildHtml inlines them as data URIs. Render writes the sections in a fixed order into one
 * StringBuilder, and each section helper returns a finished HTML fragment. The money, date and
 * period helpers all format through the culture derived from the model's language, and every piece
 * of user text goes through E before it reaches the markup.
 */
using System.Globalization;
using System.Net;
using System.Text;
using PrivaVio.Core.Localization;
using PrivaVio.Core.Utilities;

namespace PrivaVio.Core.Services;

/// <summary>
/// Builds the period-overview email as a branded HTML body (the same look as the
/// invitation) plus a plain-text alternative.
/// E-mail clients only support inline CSS and CID images, so everything is styled
/// inline and the SEPA payment QR codes reference generated PNG parts when sent.
/// </summary>
public static class OverviewEmailBuilder
{
    /// <summary>Caps how much of a period's data is listed, so a runaway period can't produce an unbounded e-mail.</summary>
    public const int MaxExpenseLines = 150;

    // ----- Brand colours -----
    private const string Teal = "#005B6A";
    /// <summary>
    /// The tint colours are pale backgrounds that pair with the strong colour of the same name, for
    /// example the balance panel draws a Red figure on RedTint.
    /// </summary>
    private const string TealTint = "#E6F0F2";
    private const string Coral = "#FF6F61";
    private const string CoralText = "#C94A3E";
    private const string Charcoal = "#333333";
    private const string Muted = "#6C757D";
    private const string OffWhite = "#F8F9FA";
    private const string LightGrey = "#E9ECEF";
    private const string Green = "#1E7B34";
    private const string GreenTint = "#E8F5EC";
    private const string Red = "#DC3545";
    private const string RedTint = "#FCEBEC";

    // A stack of common system fonts; reliable in e-mail clients that honour web fonts.
    private const string HeadingFont = "'Poppins','Segoe UI',Roboto,Helvetica,Arial,sans-serif";
    /// <summary>
    /// Used for all running text. HeadingFont is kept for titles, big figures and the
    /// call-to-action button.
    /// </summary>
    private const string BodyFont = "'Inter','Segoe UI',Roboto,Helvetica,Arial,sans-serif";

    /// <summary>The subject line for the given recipient. Carries the signed balance,
    /// direction first.</summary>
    public static string BuildSubject(OverviewEmailModel m)
    {
        // A balance within half a cent of zero counts as settled, so rounding noise never makes
        // anyone appear to owe something. For example, −0.004 selects subject_square and −0.01
        // selects subject_owe.
        var t = EmailTexts.For(m.Language);
        var balance = m.RecipientBalance;
        var key = balance < -0.005m ? "subject_owe" : balance > 0.005m ? "subject_get" : "subject_square";
        // Only the magnitude is formatted here, because the chosen text key already says which
        // direction the money goes.
        var subject = string.Format(t[key], m.GroupName, Money(m, Math.Abs(balance)));
        // When the mail is a copy sent to a manager, the whole recipient subject is wrapped in a
        // second template that also names the managed recipient.
        return m.CopyForManagerName is null ? subject : string.Format(t["subject_copy"], m.RecipientName, subject);
    }

    /// <summary>The HTML body with the QR codes embedded as data URIs.
    /// For tests and previews where attachments don't apply.</summary>
    public static string BuildHtml(OverviewEmailModel m) => Render(m, PaymentQrs(m), useCid: false);

    /// <summary>The HTML body with the QR codes as CID parts.
    /// One QR is generated per payment the recipient still has to make.</summary>
    public static OverviewEmail Build(OverviewEmailModel m)
    {
        // Computed once and passed to both Render and the attachment list, so each cid: reference
        // in the body points at a part that is actually sent.
        var qrs = PaymentQrs(m);
        // The collection expression copies the dictionary values into the attachment list, one
        // image per payment that got a QR.
        return new OverviewEmail(BuildSubject(m), Render(m, qrs, useCid: true), [.. qrs.Values]);
    }

    /// <summary>The payments the recipient still has to make, each with its SEPA QR PNG and a Content-ID.</summary>
    private static Dictionary<OverviewTransfer, EmailInlineImage> PaymentQrs(OverviewEmailModel m)
    {
        // The reference comparer keys each entry by the exact transfer object. NextSteps can
        // therefore find an image only by using the same instances it takes from m.Transfers.
        var images = new Dictionary<OverviewTransfer, EmailInlineImage>(ReferenceEqualityComparer.Instance);
        var n = 0;
        // Only transfers the recipient pays, and only those with a QR payload, get an image.
        // Incoming transfers never get one.
        foreach (var transfer in m.Transfers.Where(x => x.FromUserId == m.RecipientId && !string.IsNullOrEmpty(x.QrPayload)))
        {
            var png = QrPng.Create(transfer.QrPayload!);
            // If the PNG cannot be produced, the transfer is skipped, and NextSteps then shows its
            // bank details without a QR.
            if (png is null) continue;
            // The counter grows only for images that were actually created, so Content-IDs stay
            // consecutive. If the second payload fails, the third transfer still becomes
            // sepa-qr-2.
            n++;
            images[transfer] = new EmailInlineImage($"sepa-qr-{n}", $"sepa-qr-{n}.png", "image/png", png);
        }
        return images;
    }

    /// <summary>
    /// Assembles the whole document from top to bottom. useCid chooses whether QR image sources are
    /// cid: references or data URIs.
    /// </summary>
    private static string Render(OverviewEmailModel m, IReadOnlyDictionary<OverviewTransfer, EmailInlineImage> qrs, bool useCid)
    {
        var t = EmailTexts.For(m.Language);
        // The trailing slash is trimmed so that appending paths such as "/images/logo-light.png"
        // never produces a double slash.
        var baseUrl = m.PublicBaseUrl.TrimEnd('/');
        // The builder starts with room for a typical full e-mail, which avoids repeated growth
        // while the large fragments are appended.
        var sb = new StringBuilder(32000);

        // The hidden div holds the preheader, the short preview many inboxes show beside the
        // subject. The outer table centres a column capped at 600px.
        sb.Append($"""
            <!DOCTYPE html>
            <html lang="{E(EmailTexts.Normalize(m.Language))}">
            <head>
            <meta charset="utf-8"/>
            <meta name="viewport" content="width=device-width, initial-scale=1"/>
            <meta name="color-scheme" content="light"/>
            <title>{E(string.Format(t["title"], m.GroupName))}</title>
            <link href="https://fonts.googleapis.com/css2?family=Inter:wght@400;500;600&amp;family=Poppins:wght@600;700&amp;display=swap" rel="stylesheet"/>
            </head>
            <body style="margin:0;padding:0;background:{OffWhite};font-family:{BodyFont};color:{Charcoal};-webkit-text-size-adjust:100%;">
            <div style="display:none;max-height:0;overflow:hidden;opacity:0;">{E(Preheader(m, t))}</div>
            <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="background:{OffWhite};">
            <tr><td align="center" style="padding:24px 12px;">
            <table role="presentation" width="600" cellspacing="0" cellpadding="0" style="width:100%;max-width:600px;">
            """);

        // Brand header — same mark and palette as the invitation.
        sb.Append($"""
            <tr><td style="background:{Teal};border-radius:12px 12px 0 0;padding:24px 24px;">
              <img src="{E(baseUrl)}/images/logo-light.png" width="150" alt="PrivaVio"
                   style="display:block;border:0;width:150px;height:auto;color:#FFFFFF;font:700 24px {HeadingFont};"/>
            </td></tr>
            <tr><td style="background:#FFFFFF;border-left:1px solid {LightGrey};border-right:1px solid {LightGrey};padding:28px 24px 8px;">
              <div style="font:500 13px {BodyFont};color:{Muted};text-transform:uppercase;letter-spacing:0.06em;">{E(t["kicker"])}</div>
              <h1 style="margin:6px 0 4px;font:700 26px/1.25 {HeadingFont};color:{Charcoal};">{E(m.GroupName)}</h1>
              <div style="font:400 14px/1.5 {BodyFont};color:{Muted};">{E(string.Format(t["meta"], PeriodText(m, t), m.SenderName, Date(m, m.GeneratedAtUtc)))}</div>
            </td></tr>
            """);

        // Opens the white content cell. It must be balanced by CloseBody before the footer row is
        // written.
        sb.Append(OpenBody());

        // Greeting / sender's own words.
        sb.Append($"""<p style="margin:0 0 16px;font:400 15px/1.6 {BodyFont};color:{Charcoal};">{E(string.Format(t["greeting"], FirstName(m.RecipientName)))}</p>""");
        // A manager's copy shows the copy notice instead of the managed intro. The two branches
        // never both apply.
        if (m.CopyForManagerName is not null)
        {
            sb.Append($"""
                <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="margin:0 0 16px;">
                <tr><td style="background:{TealTint};border-radius:8px;padding:12px 16px;font:500 14px/1.5 {BodyFont};color:{Teal};">{E(string.Format(t["copy_intro"], m.RecipientName))}</td></tr></table>
                """);
        }
        else if (m.RecipientIsManaged && m.ManagerName is not null)
        {
            // Shown only to a managed recipient reading their own mail, and only when a manager
            // name is known.
            sb.Append($"""<p style="margin:0 0 16px;font:400 15px/1.6 {BodyFont};color:{Charcoal};">{E(string.Format(t["managed_intro"], m.ManagerName, m.GroupName))}</p>""");
        }
        // Multiline encodes each line before joining with <br/>, so line breaks survive while the
        // message text itself stays escaped.
        if (!string.IsNullOrWhiteSpace(m.PersonalMessage))
        {
            sb.Append($"""
                <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="margin:0 0 20px;">
                <tr><td style="border-left:4px solid {Teal};background:{OffWhite};border-radius:0 8px 8px 0;padding:12px 16px;">
                  <div style="font:600 13px {BodyFont};color:{Teal};margin-bottom:4px;">{E(string.Format(t["message_from"], m.SenderName))}</div>
                  <div style="font:400 15px/1.55 {BodyFont};color:{Charcoal};">{Multiline(m.PersonalMessage)}</div>
                </td></tr></table>
                """);
        }

        // From here the section order is fixed. Pending items, transfers and categories appear
        // only when they have entries, but the expenses card appears whenever IncludeExpenses is
        // set, even with an empty list.
        sb.Append(YourBalance(m, t));
        if (m.PendingExpenses.Count > 0) sb.Append(PendingCard(m, t));
        sb.Append(NextSteps(m, t, qrs, useCid));
        sb.Append(Figures(m, t));
        sb.Append(BalancesCard(m, t));
        if (m.Transfers.Count > 0) sb.Append(TransfersCard(m, t));
        if (m.Categories.Count > 0) sb.Append(CategoriesCard(m, t));
        if (m.IncludeExpenses) sb.Append(ExpensesCard(m, t));

        // A managed recipient reading their own mail gets a plain text link; everyone else,
        // including a manager reading a copy, gets the coral button with its hint.
        if (m.RecipientIsManaged && m.CopyForManagerName is null)
        {
            sb.Append($"""
                <p style="margin:24px 0 4px;text-align:center;font:500 14px/1.5 {BodyFont};">
                  <a href="{E(baseUrl)}/get-the-app.html" style="color:{Teal};text-decoration:underline;">{E(t["managed_join"])}</a>
                </p>
                """);
        }
        else
        {
            sb.Append($"""
                <table role="presentation" cellspacing="0" cellpadding="0" align="center" style="margin:28px auto 8px;">
                <tr><td style="border-radius:8px;background:{Coral};">
                  <a href="{E(baseUrl)}/get-the-app.html" style="display:inline-block;padding:14px 28px;font:600 15px {HeadingFont};color:#FFFFFF;text-decoration:none;border-radius:8px;">{E(t["cta"])}</a>
                </td></tr></table>
                <p style="margin:0 0 4px;text-align:center;font:400 13px/1.5 {BodyFont};color:{Muted};">{E(t["cta_hint"])}</p>
                """);
        }

        // Closes the cell opened by OpenBody, before the footer row.
        sb.Append(CloseBody());

        sb.Append($"""
            <tr><td style="padding:20px 24px 8px;font:400 12px/1.6 {BodyFont};color:{Muted};text-align:center;">
              {FooterWhy(m, t)}<br/>
              {E(t["footer_money"])}<br/>
              <a href="{E(baseUrl)}" style="color:{Teal};text-decoration:none;font-weight:600;">group-ledger.example</a>
              &nbsp;·&nbsp;© {m.GeneratedAtUtc.Year} PrivaVio
            </td></tr>
            </table>
            </td></tr></table>
            </body></html>
            """);
        return sb.ToString();
    }

    // The white "page" a block of email content sits on.
    private static string OpenBody() => """
        <tr><td style="background:#FFFFFF;border:1px solid #E9ECEF;border-top:0;border-radius:0 0 12px 12px;padding:16px 24px 28px;">
        """;

    private static string CloseBody() => "</td></tr>";

    /// <summary>The net balance for this recipient, in their favour or against them.</summary>
    private static string YourBalance(OverviewEmailModel m, EmailTexts t)
    {
        // Uses the same half-cent threshold as the subject and preheader, so the label, colour and
        // subject always agree.
        var balance = m.RecipientBalance;
        string label, color, tint;
        if (balance < -0.005m) { label = t["you_owe"]; color = Red; tint = RedTint; }
        else if (balance > 0.005m) { label = t["you_get"]; color = Green; tint = GreenTint; }
        else { label = t["you_square"]; color = Teal; tint = TealTint; }

        // A settled balance shows the word from square_word instead of a zero amount.
        var figure = Math.Abs(balance) <= 0.005m ? t["square_word"] : Money(m, Math.Abs(balance));
        return $"""
            <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="margin:0 0 16px;">
            <tr><td style="background:{tint};border-radius:12px;padding:20px 24px;">
              <div style="font:500 14px {BodyFont};color:{Charcoal};">{E(t["your_balance"])}</div>
              <div style="font:700 34px/1.2 {HeadingFont};color:{color};margin:4px 0 2px;">{E(figure)}</div>
              <div style="font:500 14px {BodyFont};color:{Charcoal};">{E(label)}</div>
            </td></tr></table>
            """;
    }

    /// <summary>
    /// Builds one card per payment the recipient must make, then one per payment they will receive.
    /// A payment card shows bank details and a QR only when the payee has an IBAN.
    /// </summary>
    private static string NextSteps(OverviewEmailModel m, EmailTexts t, IReadOnlyDictionary<OverviewTransfer, EmailInlineImage> qrs, bool useCid)
    {
        // Unlike PaymentQrs, this keeps payments that have no QR payload, so every debt still gets
        // a card.
        var pay = m.Transfers.Where(x => x.FromUserId == m.RecipientId).ToList();
        var get = m.Transfers.Where(x => x.ToUserId == m.RecipientId).ToList();
        // A recipient with no transfers in either direction gets a single line of text instead of
        // a section.
        if (pay.Count == 0 && get.Count == 0)
            return $"""<p style="margin:0 0 20px;font:400 15px/1.6 {BodyFont};color:{Charcoal};">{E(t["nothing_to_do"])}</p>""";

        var sb = new StringBuilder();
        sb.Append($"""<h2 style="margin:8px 0 10px;font:600 18px {HeadingFont};color:{Charcoal};">{E(t["next_steps"])}</h2>""");

        foreach (var transfer in pay)
        {
            sb.Append($"""
                <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="margin:0 0 10px;border:1px solid {LightGrey};border-radius:12px;">
                <tr><td style="padding:16px 20px;">
                  <table role="presentation" width="100%" cellspacing="0" cellpadding="0"><tr>
                    <td style="font:600 16px {BodyFont};color:{Charcoal};">{E(string.Format(t["pay_person"], transfer.ToName))}</td>
                    <td align="right" style="font:700 18px {HeadingFont};color:{Red};white-space:nowrap;">{E(Money(m, transfer.Amount))}</td>
                  </tr></table>
                """);

            // Bank details are shown only when the payee's IBAN is known. Otherwise the no_iban
            // note asks the recipient to get the details from the payee.
            if (!string.IsNullOrWhiteSpace(transfer.ToIban))
            {
                // The beneficiary falls back to the payee's display name when no account holder is
                // recorded, and the reference falls back to a text built from the group name.
                sb.Append($"""
                      <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="margin-top:12px;background:{OffWhite};border-radius:8px;">
                      {DetailRow(t["iban"], transfer.ToIban, mono: true)}
                      {DetailRow(t["beneficiary"], string.IsNullOrWhiteSpace(transfer.ToIbanHolder) ? transfer.ToName : transfer.ToIbanHolder)}
                      {DetailRow(t["amount"], Money(m, transfer.Amount))}
                      {DetailRow(t["reference"], transfer.Reference ?? $"PrivaVio - {m.GroupName}")}
                      </table>
                    """);
                // The QR is placed only inside the IBAN branch, and only if PaymentQrs managed to
                // create an image for this very transfer object.
                if (qrs.TryGetValue(transfer, out var img))
                {
                    // Choosing cid: here requires the matching image to be attached with that
                    // Content-ID, which Build does from the same dictionary.
                    var src = useCid ? $"cid:{img.ContentId}" : img.DataUri;
                    sb.Append($"""
                          <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="margin-top:12px;">
                          <tr><td align="center" style="padding:4px 0 0;">
                            <img src="{E(src)}" width="168" height="168" alt="SEPA QR"
                                 style="display:block;border:0;width:168px;height:168px;background:#FFFFFF;"/>
                            <div style="margin-top:6px;max-width:320px;font:400 13px/1.5 {BodyFont};color:{Muted};">{E(t["scan_qr"])}</div>
                          </td></tr></table>
                        """);
                }
            }
            else
            {
                sb.Append($"""<div style="margin-top:8px;font:400 13px/1.5 {BodyFont};color:{Muted};">{E(string.Format(t["no_iban"], transfer.ToName))}</div>""");
            }

            // ManagedHint is non-null only for a managed recipient reading their own mail. In that
            // case the after-paying note names their manager.
            var managed = ManagedHint(m);
            var note = managed is not null ? string.Format(t["managed_after_paying"], managed) : t["after_paying"];
            sb.Append($"""<div style="margin-top:10px;font:400 13px/1.5 {BodyFont};color:{Muted};">{E(note)}</div></td></tr></table>""");
        }

        foreach (var transfer in get)
        {
            sb.Append($"""
                <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="margin:0 0 10px;border:1px solid {LightGrey};border-radius:12px;">
                <tr><td style="padding:16px 20px;">
                  <table role="presentation" width="100%" cellspacing="0" cellpadding="0"><tr>
                    <td style="font:600 16px {BodyFont};color:{Charcoal};">{E(string.Format(t["person_pays_you"], transfer.FromName))}</td>
                    <td align="right" style="font:700 18px {HeadingFont};color:{Green};white-space:nowrap;">{E(Money(m, transfer.Amount))}</td>
                  </tr></table>
                  <div style="margin-top:8px;font:400 13px/1.5 {BodyFont};color:{Muted};">{E(ManagedHint(m) is { } who ? string.Format(t["managed_when_received"], who) : t["when_received"])}</div>
                </td></tr></table>
                """);
        }

        // A fixed-height spacer, because margins on the last card are not reliably kept by mail
        // clients.
        sb.Append("<div style=\"height:12px;line-height:12px;\">&nbsp;</div>");
        return sb.ToString();
    }

    /// <summary>The period's headline figures: open amount, your own outlay, your share.</summary>
    private static string Figures(OverviewEmailModel m, EmailTexts t)
    {
        // A fixed 8px spacer cell between the three figure cells.
        const string Gap = """<td width="8" style="width:8px;">&nbsp;</td>""";
        return $"""
            <h2 style="margin:8px 0 4px;font:600 18px {HeadingFont};color:{Charcoal};">{E(t["period_figures"])}</h2>
            <div style="margin:0 0 10px;font:400 13px {BodyFont};color:{Muted};">{E(PeriodText(m, t))} · {E(string.Format(t["n_expenses"], m.ExpenseCount))} · {E(t["total_spent"])}: {E(Money(m, m.TotalSpent))}</div>
            <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="margin:0 0 24px;"><tr>
            {FigureCell(t["open_amount"], Money(m, m.OpenAmount), Teal)}{Gap}{FigureCell(t["you_paid"], Money(m, m.RecipientPaid), Charcoal)}{Gap}{FigureCell(t["your_share"], Money(m, m.RecipientShare), Charcoal)}
            </tr></table>
            """;

        // Each cell takes a third of the row. Only the open amount is coloured teal; the
        // recipient's own figures stay charcoal.
        static string FigureCell(string label, string value, string color) => $"""
            <td width="33%" valign="top" style="padding:12px 10px;border:1px solid {LightGrey};border-radius:12px;">
              <div style="font:500 12px {BodyFont};color:{Muted};">{E(label)}</div>
              <div style="font:700 18px/1.3 {HeadingFont};color:{color};margin-top:4px;">{E(value)}</div>
            </td>
            """;
    }

    private static string BalancesCard(OverviewEmailModel m, EmailTexts t)
    {
        // Guards Max, which throws on an empty sequence. A zero maximum also turns off the bars
        // below.
        var maxAbs = m.Balances.Count == 0 ? 0m : m.Balances.Max(b => Math.Abs(b.Balance));
        var rows = new StringBuilder();
        // Sorted from the largest credit down to the largest debt, so people who get money back
        // come first.
        foreach (var b in m.Balances.OrderByDescending(x => x.Balance))
        {
            var me = b.UserId == m.RecipientId;
            var owes = b.Balance < -0.005m;
            var gets = b.Balance > 0.005m;
            string color = owes ? Red : gets ? Green : Muted;
            string verb = owes ? t["owes"] : gets ? t["gets_back"] : t["square"];
            // Non-square balances carry an explicit + or − (U+2212) sign before the magnitude.
            // Square balances show a zero amount with no sign.
            string figure = owes || gets ? $"{(gets ? "+" : "−")}{Money(m, Math.Abs(b.Balance))}" : Money(m, 0);

            // A small proportional bar behind balances that aren't square.
            var width = maxAbs == 0 ? 0 : (int)Math.Round(Math.Abs(b.Balance) / maxAbs * 100);
            // A balance that rounds to 0% gets no bar. Any non-zero width is raised to at least 3%
            // so a small balance stays visible, and the bar is green for credit and red otherwise.
            string bar = width > 0
                ? $"""<table role="presentation" width="{Math.Max(width, 3)}%" cellspacing="0" cellpadding="0" style="margin-top:6px;"><tr><td style="height:6px;line-height:6px;font-size:0;background:{(gets ? Green : Red)};border-radius:3px;">&nbsp;</td></tr></table>"""
                : "";
            // Marks the recipient's own row with a "you" suffix, which goes with the teal tint and
            // bold weight.
            var name = me ? $"{b.Name} ({t["you"]})" : b.Name;
            rows.Append($"""
                <tr style="background:{(me ? TealTint : "#FFFFFF")};">
                  <td style="padding:10px 12px;border-top:1px solid {LightGrey};font:{(me ? 600 : 400)} 14px {BodyFont};color:{Charcoal};">{E(name)}{bar}</td>
                  <td align="right" style="padding:10px 12px;border-top:1px solid {LightGrey};white-space:nowrap;">
                    <div style="font:600 14px {BodyFont};color:{color};">{E(figure)}</div>
                    <div style="font:400 12px {BodyFont};color:{Muted};">{E(verb)}</div>
                  </td>
                </tr>
                """);
        }
        return Card(t["balances"], t["balances_hint"], $"""<table role="presentation" width="100%" cellspacing="0" cellpadding="0">{rows}</table>""");
    }

    private static string TransfersCard(OverviewEmailModel m, EmailTexts t)
    {
        var rows = new StringBuilder();
        foreach (var x in m.Transfers)
        {
            // Rows where the recipient is either the payer or the payee are tinted and bolded.
            var mine = x.FromUserId == m.RecipientId || x.ToUserId == m.RecipientId;
            rows.Append($"""
                <tr style="background:{(mine ? TealTint : "#FFFFFF")};">
                  <td style="padding:10px 12px;border-top:1px solid {LightGrey};font:{(mine ? 600 : 400)} 14px {BodyFont};color:{Charcoal};">
                    {E(Who(m, t, x.FromUserId, x.FromName))} <span style="color:{Muted};">&rarr;</span> {E(Who(m, t, x.ToUserId, x.ToName))}
                  </td>
                  <td align="right" style="padding:10px 12px;border-top:1px solid {LightGrey};font:600 14px {BodyFont};color:{Charcoal};white-space:nowrap;">{E(Money(m, x.Amount))}</td>
                </tr>
                """);
        }
        // The hint template receives the number of transfers as its argument.
        return Card(t["transfers"], string.Format(t["transfers_hint"], m.Transfers.Count),
            $"""<table role="presentation" width="100%" cellspacing="0" cellpadding="0">{rows}</table>""");
    }

    /// <summary>
    /// Lists spending per category with its share of the category total, largest first.
    /// </summary>
    private static string CategoriesCard(OverviewEmailModel m, EmailTexts t)
    {
        // The total of the category amounts is the 100% reference for the bars and percentages. A
        // zero total yields 0% everywhere, so there is no division by zero.
        var total = m.Categories.Sum(c => c.Amount);
        var rows = new StringBuilder();
        foreach (var c in m.Categories.OrderByDescending(x => x.Amount))
        {
            // For example, 30 out of 120 gives 25. Each value is rounded separately, so the shown
            // percentages need not add up to 100.
            var width = total == 0 ? 0 : (int)Math.Round(c.Amount / total * 100);
            // The bar is drawn at a minimum width of 2% so small categories stay visible, while
            // the text next to it still shows the rounded value, which may be 0%.
            rows.Append($"""
                <tr>
                  <td style="padding:10px 12px;border-top:1px solid {LightGrey};font:400 14px {BodyFont};color:{Charcoal};">
                    {E(c.Name)} <span style="color:{Muted};font-size:12px;">· {E(string.Format(t["n_expenses"], c.Count))}</span>
                    <table role="presentation" width="{Math.Max(width, 2)}%" cellspacing="0" cellpadding="0" style="margin-top:6px;"><tr><td style="height:6px;line-height:6px;font-size:0;background:{Teal};border-radius:3px;">&nbsp;</td></tr></table>
                  </td>
                  <td align="right" style="padding:10px 12px;border-top:1px solid {LightGrey};white-space:nowrap;">
                    <div style="font:600 14px {BodyFont};color:{Charcoal};">{E(Money(m, c.Amount))}</div>
                    <div style="font:400 12px {BodyFont};color:{Muted};">{width}%</div>
                  </td>
                </tr>
                """);
        }
        return Card(t["categories"], null, $"""<table role="presentation" width="100%" cellspacing="0" cellpadding="0">{rows}</table>""");
    }

    /// <summary>
    /// Lists the individual expenses with the full amount and the recipient's share. An empty list
    /// still renders a card, with the no_expenses text.
    /// </summary>
    private static string ExpensesCard(OverviewEmailModel m, EmailTexts t)
    {
        // Reached only when IncludeExpenses is set, so an empty period shows an explicit "no
        // expenses" card instead of nothing.
        if (m.Expenses.Count == 0)
            return Card(t["expenses"], null, $"""<p style="margin:0;font:400 14px {BodyFont};color:{Muted};">{E(t["no_expenses"])}</p>""");

        var head = $"""
            <tr>
              <td style="padding:8px 12px;font:500 12px {BodyFont};color:{Muted};">{E(t["col_expense"])}</td>
              <td align="right" style="padding:8px 12px;font:500 12px {BodyFont};color:{Muted};white-space:nowrap;">{E(t["col_amount"])}</td>
              <td align="right" style="padding:8px 12px;font:500 12px {BodyFont};color:{Muted};white-space:nowrap;">{E(t["col_your_share"])}</td>
            </tr>
            """;
        var rows = new StringBuilder();
        foreach (var x in m.Expenses)
        {
            // The meta line is date, then payer (the you_cap word when the recipient paid), then
            // the category if there is one, joined with " · ".
            var meta = new List<string> { Date(m, x.Date), string.Format(t["paid_by"], x.PaidByRecipient ? t["you_cap"] : x.PaidBy) };
            if (!string.IsNullOrWhiteSpace(x.Category)) meta.Add(x.Category);
            // An expense with no share for the recipient shows a dash in muted colour instead of
            // an amount.
            var share = x.RecipientShare is { } s ? Money(m, s) : "–";
            rows.Append($"""
                <tr>
                  <td style="padding:10px 12px;border-top:1px solid {LightGrey};">
                    <div style="font:500 14px {BodyFont};color:{Charcoal};">{E(x.Description)}</div>
                    <div style="font:400 12px {BodyFont};color:{Muted};margin-top:2px;">{E(string.Join(" · ", meta))}</div>
                  </td>
                  <td align="right" valign="top" style="padding:10px 12px;border-top:1px solid {LightGrey};font:600 14px {BodyFont};color:{Charcoal};white-space:nowrap;">{E(Money(m, x.Amount))}{Original(m, x)}</td>
                  <td align="right" valign="top" style="padding:10px 12px;border-top:1px solid {LightGrey};font:400 14px {BodyFont};color:{(x.RecipientShare is null ? Muted : Charcoal)};white-space:nowrap;">{E(share)}</td>
                </tr>
                """);
        }
        // The model reports how many expenses were left out of the list, and the count is stated
        // below the table.
        var more = m.OmittedExpenses > 0
            ? $"""<p style="margin:10px 12px 0;font:400 13px {BodyFont};color:{Muted};">{E(string.Format(t["more_expenses"], m.OmittedExpenses))}</p>"""
            : "";
        return Card(t["expenses"], string.Format(t["expenses_hint"], PeriodText(m, t)),
            $"""<table role="presentation" width="100%" cellspacing="0" cellpadding="0">{head}{rows}</table>{more}""");
    }

    /// <summary>
    /// Lists expenses whose final amount is not yet known. The note template receives how many
    /// there are.
    /// </summary>
    private static string PendingCard(OverviewEmailModel m, EmailTexts t)
    {
        var rows = new StringBuilder();
        foreach (var p in m.PendingExpenses)
        {
            // Shows the payer the same way as the expenses card, with the you_cap word when the
            // recipient paid.
            var meta = Date(m, p.Date) + " · " + string.Format(t["paid_by"], p.PaidByRecipient ? t["you_cap"] : p.PaidBy);
            // Shows the estimate when one exists; otherwise a text saying the amount will follow.
            var figure = p.Estimate is { } e ? string.Format(t["pending_estimate"], Money(m, e)) : t["amount_follows"];
            rows.Append($"""
                <tr>
                  <td style="padding:10px 12px;border-top:1px solid {LightGrey};">
                    <div style="font:500 14px {BodyFont};color:{Charcoal};">{E(p.Description)}</div>
                    <div style="font:400 12px {BodyFont};color:{Muted};margin-top:2px;">{E(meta)}</div>
                  </td>
                  <td align="right" valign="top" style="padding:10px 12px;border-top:1px solid {LightGrey};font:600 14px {BodyFont};color:{Muted};white-space:nowrap;">{E(figure)}</td>
                </tr>
                """);
        }
        return Card(t["pending_title"], string.Format(t["pending_note"], m.PendingExpenses.Count),
            $"""<table role="presentation" width="100%" cellspacing="0" cellpadding="0">{rows}</table>""");
    }

    /// <summary>
    /// The common framed section. Title and hint are encoded here, but content must already be
    /// finished HTML and is inserted as it is.
    /// </summary>
    private static string Card(string title, string? hint, string content)
    {
        // A null or empty hint leaves out the hint line completely.
        var hintLine = string.IsNullOrEmpty(hint) ? "" : $"""<div style="font:400 13px/1.5 {BodyFont};color:{Muted};margin:2px 0 8px;">{E(hint)}</div>""";
        return $"""
            <table role="presentation" width="100%" cellspacing="0" cellpadding="0" style="margin:0 0 20px;border:1px solid {LightGrey};border-radius:12px;">
            <tr><td style="padding:16px 12px 8px;">
              <div style="padding:0 12px;">
                <h2 style="margin:0;font:600 18px {HeadingFont};color:{Charcoal};">{E(title)}</h2>
                {hintLine}
              </div>
              {content}
            </td></tr></table>
            """;
    }

    /// <summary>
    /// Renders one label/value row of bank details; the 1% width makes the label column shrink to
    /// fit its text. mono switches the value to a monospace font for IBANs, and the other branch
    /// lets long values wrap anywhere.
    /// </summary>
    private static string DetailRow(string label, string value, bool mono = false) => $"""
        <tr>
          <td valign="top" style="padding:8px 8px 8px 14px;font:400 13px {BodyFont};color:{Muted};white-space:nowrap;" width="1%">{E(label)}</td>
          <td valign="top" style="padding:8px 14px 8px 8px;font:600 {(mono ? "13px Consolas,'Courier New',monospace" : "14px 'Inter','Segoe UI',Roboto,Helvetica,Arial,sans-serif;overflow-wrap:anywhere")};color:{Charcoal};">{E(value)}</td>
        </tr>
        """;

    /// <summary>Who the payments and refunds will actually go to, for a recipient managed by someone else.</summary>
    private static string? ManagedHint(OverviewEmailModel m) =>
        m.RecipientIsManaged && m.CopyForManagerName is null ? m.ManagerName : null;

    /// <summary>
    /// Returns HTML with its text already encoded, because an unsubscribe link may be added after
    /// it.
    /// </summary>
    private static string FooterWhy(OverviewEmailModel m, EmailTexts t)
    {
        if (!m.RecipientIsManaged || m.CopyForManagerName is not null)
            return E(string.Format(t["footer_why"], m.SenderName, m.GroupName));

        // Falls back to the sender's name when the managed recipient has no manager name.
        var why = E(string.Format(t["footer_why_managed"], m.ManagerName ?? m.SenderName, m.GroupName));
        // The unsubscribe link is offered only to managed recipients reading their own mail, and
        // only when a URL is supplied.
        return string.IsNullOrWhiteSpace(m.UnsubscribeUrl)
            ? why
            : $"{why}<br/><a href=\"{E(m.UnsubscribeUrl)}\" style=\"color:{Teal};\">{E(t["unsubscribe"])}</a>";
    }

    /// <summary>
    /// Replaces the recipient's own name with the you_cap word, so transfer rows read from their
    /// point of view.
    /// </summary>
    private static string Who(OverviewEmailModel m, EmailTexts t, Guid id, string name) =>
        id == m.RecipientId ? t["you_cap"] : name;

    private static string Preheader(OverviewEmailModel m, EmailTexts t)
    {
        var balance = m.RecipientBalance;
        // Negating a negative balance passes a positive amount to Money, so no minus sign appears
        // in the preview text.
        return balance < -0.005m
            ? string.Format(t["pre_owe"], Money(m, -balance))
            : balance > 0.005m
                ? string.Format(t["pre_get"], Money(m, balance))
                : t["pre_square"];
    }

    private static string PeriodText(OverviewEmailModel m, EmailTexts t)
    {
        // Covers all four combinations of bounds: no bounds, both bounds, only a start, or only an
        // end. The last branch is reached only when To is set.
        if (m.From is null && m.To is null) return t["period_all"];
        if (m.From is not null && m.To is not null) return string.Format(t["period_range"], Date(m, m.From.Value), Date(m, m.To.Value));
        return m.From is not null ? string.Format(t["period_from"], Date(m, m.From.Value)) : string.Format(t["period_until"], Date(m, m.To!.Value));
    }

    private static CultureInfo Culture(OverviewEmailModel m)
    {
        // Unknown culture names fall back to the invariant culture, so formatting never throws
        // because of the language setting.
        try { return CultureInfo.GetCultureInfo(EmailTexts.Normalize(m.Language)); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    // Nothing extra when the expense has no original amount and currency.
    private static string Original(OverviewEmailModel m, OverviewExpense x) => x.OriginalAmount is { } amount && !string.IsNullOrEmpty(x.OriginalCurrency)
        ? $"""<div style="font:400 12px {BodyFont};color:{Muted};margin-top:2px;">{E(Money(m, amount, x.OriginalCurrency))}</div>"""
        : string.Empty;

    /// <summary>A plain money figure in the group currency, localised by the recipient's formats.</summary>
    public static string Money(OverviewEmailModel m, decimal amount, string? currency = null)
    {
        // The currency parameter overrides the group currency. Original uses it to show an
        // expense's foreign amount.
        var code = currency ?? m.Currency;
        // Falls back to the bare currency code when no symbol is known for it.
        var symbol = SupportedLocales.GetCurrencySymbol(code) ?? code;
        var sign = amount < 0 ? "−" : "";
        // A non-breaking space keeps symbol and number on one line. N2 always gives two decimals
        // with the culture's separators; for example 1234.5 with a German culture gives 1.234,50,
        // with the U+2212 minus in front for negatives.
        return $"{sign}{symbol}\u00A0{Math.Abs(amount).ToString("N2", Culture(m))}";
    }

    /// <summary>
    /// Hungarian uses a year-first pattern; other languages use day, month, year. Month names come
    /// from the recipient's culture.
    /// </summary>
    private static string Date(OverviewEmailModel m, DateTime date) =>
        date.ToString(EmailTexts.Normalize(m.Language) == "hu" ? "yyyy. MMM d." : "d MMM yyyy", Culture(m));

    /// <summary>
    /// Takes the first space-separated word. For an empty or all-space name there is no word, so
    /// the name is returned as it is.
    /// </summary>
    private static string FirstName(string name) => name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? name;

    /// <summary>
    /// Every piece of user or translation text passes through this before it enters the markup.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value);

    /// <summary>
    /// Normalises CRLF to LF, splits on LF, encodes each line and joins the lines with &lt;br/&gt;.
    /// </summary>
    private static string Multiline(string value) => string.Join("<br/>", value.Replace("\r\n", "\n").Split('\n').Select(E));
}
