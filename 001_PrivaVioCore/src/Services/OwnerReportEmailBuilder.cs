/*
 * Builds a Dutch owner report email from an OwnerReport, as a subject line and an HTML document
 * that relies on tables and inline styles. BuildSubject makes a short summary, and BuildHtml
 * reuses it as hidden preview text at the top of the body. BuildHtml then appends, in order: a
 * header, an optional button, a two-column grid of metric tiles, optional sales and storage
 * sections, 30-day bar charts, a weekly growth chart, a details table and recent feedback. Each
 * helper returns one HTML fragment. All numbers and dates are formatted through one shared
 * culture, and text goes through E for HTML encoding.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace PrivaVio.Core.Services;

public static class OwnerReportEmailBuilder
{
    /// <summary>
    /// Loaded once, when the type is initialised. Every date, number and money string below is
    /// formatted with it, so month names, decimal commas and thousands separators all come from
    /// this one value.
    /// </summary>
    private static readonly CultureInfo Nl = LoadCulture();

    /// <summary>
    /// These colours are put straight into style attributes, so each must stay a valid CSS colour
    /// value.
    /// </summary>
    private const string Teal = "#005B6A";
    private const string TealLight = "#E6F0F2";
    private const string TealMid = "#7FADB5";
    private const string Coral = "#FF6F61";
    private const string Charcoal = "#333333";
    private const string Muted = "#6C757D";
    private const string OffWhite = "#F8F9FA";
    private const string LightGrey = "#E9ECEF";
    private const string Good = "#2E7D32";
    private const string Bad = "#C62828";

    /// <summary>
    /// Font names use single quotes because they sit inside double-quoted style attributes; a
    /// double quote here would end the attribute.
    /// </summary>
    private const string HeadingFont = "'Poppins','Segoe UI',Roboto,Helvetica,Arial,sans-serif";
    private const string BodyFont = "'Inter','Segoe UI',Roboto,Helvetica,Arial,sans-serif";

    /// <summary>
    /// GetCultureInfo throws when the culture is not available on the host. In that case formatting
    /// falls back to invariant English month names and a decimal point.
    /// </summary>
    private static CultureInfo LoadCulture()
    {
        try { return CultureInfo.GetCultureInfo("nl-BE"); }
        catch (Exception) { return CultureInfo.InvariantCulture; }
    }

    /// <summary>
    /// The three count parts always appear, each with a Dutch plural suffix. For example,
    /// AccountsNewDay 1 gives "+1 account" and 3 gives "+3 accounts"; ExpensesDay 0 gives "0
    /// uitgaven".
    /// </summary>
    public static string BuildSubject(OwnerReport r)
    {
        var parts = new List<string>
        {
            $"+{r.AccountsNewDay} account{(r.AccountsNewDay == 1 ? "" : "s")}",
            $"{r.ActiveDay} actief",
            $"{r.ExpensesDay} uitgave{(r.ExpensesDay == 1 ? "" : "n")}"
        };

        // The sales part depends on the purchase count, not on the gross amount.
        if (r.PurchasesDay > 0) parts.Add(Money(r.GrossDay) + " verkocht");

        // StorageWarning returns null below its threshold, so the warning part is only added when
        // storage is getting full.
        var storageWarning = StorageWarning(r.Storage);
        if (storageWarning != null) parts.Add(storageWarning);

        // Parts are joined with " · ", giving for example "PrivaVio dagrapport 14 mrt · +3
        // accounts · 12 actief · 0 uitgaven".
        return $"PrivaVio {(r.IsToday ? "stand van vandaag" : "dagrapport")} {r.Day.ToString("d MMM", Nl)} · {string.Join(" · ", parts)}";
    }

    public static string BuildHtml(OwnerReport r, string publicBaseUrl, string? liveUrl = null)
    {
        // A trailing slash is removed so that "/images/..." and the footer link don't get a double
        // slash.
        var baseUrl = publicBaseUrl.TrimEnd('/');
        var dayLabel = r.Day.ToString("dddd d MMMM yyyy", Nl);
        var dayWord = r.IsToday ? "vandaag" : "gisteren";
        var whatLabel = r.IsToday ? "Stand van vandaag" : "Dagrapport";
        // The "as of" time is only shown for same-day reports. It is converted from UTC to
        // Brussels time, while the footer timestamp stays in UTC.
        var asOfNote = r.IsToday ? $" · tot nu, {Brussels(r.GeneratedAtUtc):HH:mm} u" : "";
        // The week is the seven days ending on Day, both ends included: a Day of 14 March gives "8
        // mrt – 14 mrt".
        var weekFrom = r.Day.AddDays(-6).ToString("d MMM", Nl);
        var weekTo = r.Day.ToString("d MMM", Nl);

        var sb = new StringBuilder();
        // The hidden div repeats the subject, so mail clients that show preview text display the
        // summary. Every interpolated value except the style constants is encoded.
        sb.Append($@"<!DOCTYPE html>
<html lang=""nl"">
<head>
<meta charset=""utf-8""/>
<meta name=""viewport"" content=""width=device-width, initial-scale=1""/>
<meta name=""color-scheme"" content=""light""/>
<title>PrivaVio {E(whatLabel.ToLowerInvariant())}</title>
</head>
<body style=""margin:0;padding:0;background:{OffWhite};font-family:{BodyFont};color:{Charcoal};-webkit-text-size-adjust:100%;"">
<div style=""display:none;max-height:0;overflow:hidden;opacity:0;"">{E(BuildSubject(r))}</div>
<table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""background:{OffWhite};"">
<tr><td align=""center"" style=""padding:24px 12px;"">
<table role=""presentation"" width=""640"" cellspacing=""0"" cellpadding=""0"" style=""width:100%;max-width:640px;"">
<tr><td style=""background:{Teal};border-radius:12px 12px 0 0;padding:24px 28px;"">
  <img src=""{E(baseUrl)}/images/logo-light.png"" width=""140"" alt=""PrivaVio"" style=""display:block;border:0;width:140px;height:auto;color:#FFFFFF;font:700 22px {HeadingFont};""/>
  <p style=""margin:16px 0 0;font:700 22px/1.3 {HeadingFont};color:#FFFFFF;"">{E(whatLabel)}</p>
  <p style=""margin:4px 0 0;font:400 15px/1.5 {BodyFont};color:#CFE3E6;"">{E(Capitalize(dayLabel))}{E(asOfNote)} · week {E(weekFrom)} – {E(weekTo)}</p>
</td></tr>
<tr><td style=""background:#FFFFFF;border:1px solid {LightGrey};border-top:0;border-radius:0 0 12px 12px;padding:24px 20px;"">");

        // Without a liveUrl there is no button. Its label and note change depending on whether
        // this report already shows today.
        if (liveUrl != null)
            sb.Append(Button(liveUrl, r.IsToday ? "Vernieuwen" : "Toon de stand van vandaag",
                r.IsToday ? "Cijfers van vandaag tot nu; ververs voor de laatste stand." : "Opent de cijfers van vandaag tot nu (link 31 dagen geldig)."));

        sb.Append(SectionTitle("In één oogopslag"));
        sb.Append("<table role=\"presentation\" width=\"100%\" cellspacing=\"0\" cellpadding=\"0\">");
        sb.Append("<tr>");
        // Each Tile is a 50% cell, and rows are closed after every second tile. Adding or removing
        // a tile means keeping the row breaks in pairs.
        sb.Append(Tile("Accounts", Num(r.AccountsTotal),
            $"+{Num(r.AccountsNewDay)} {dayWord} · +{Num(r.AccountsNewWeek)} deze week",
            Trend(r.AccountsNewWeek, r.AccountsNewPreviousWeek, "nieuwe accounts")));
        sb.Append(Tile("Actieve gebruikers", Num(r.ActiveWeek),
            $"{Num(r.ActiveDay)} {dayWord} · {Num(r.Active30Days)} in 30 dagen",
            Trend(r.ActiveWeek, r.ActivePreviousWeek, "actief deze week")));
        sb.Append("</tr><tr>");
        sb.Append(Tile("Groepen", Num(r.GroupsTotal),
            $"+{Num(r.GroupsNewDay)} {dayWord} · {Num(r.GroupsWithExpensesWeek)} met uitgaven deze week",
            Trend(r.GroupsNewWeek, r.GroupsNewPreviousWeek, "nieuwe groepen")));
        sb.Append(Tile("Uitgaven", Num(r.ExpensesTotal),
            $"+{Num(r.ExpensesDay)} {dayWord} · +{Num(r.ExpensesWeek)} deze week",
            Trend(r.ExpensesWeek, r.ExpensesPreviousWeek, "uitgaven deze week")));
        sb.Append("</tr><tr>");
        // The headline number for settlements is this week's count, not a running total as in the
        // tiles above.
        sb.Append(Tile("Vereffeningen", Num(r.SettlementsWeek),
            "deze week · " + Num(r.SettlementsDay) + " " + dayWord,
            Trend(r.SettlementsWeek, r.SettlementsPreviousWeek, "t.o.v. vorige week")));
        // This tile passes a prebuilt span instead of a Trend result. Tile inserts its trend
        // argument without encoding it.
        sb.Append(Tile("Verkocht (bruto)", Money(r.GrossWeek),
            $"deze week · {Money(r.GrossDay)} {dayWord} · {Money(r.GrossTotal)} totaal",
            $@"<span style=""color:{Muted};"">{Num(r.ActiveProAccounts)} accounts met Pro</span>"));
        sb.Append("</tr></table>");

        // The sales and storage sections, with their titles, are left out entirely when there is
        // no data.
        if (r.SalesByChannel.Count > 0)
        {
            sb.Append(SectionTitle("Betalingen per kanaal"));
            sb.Append(SalesTable(r.SalesByChannel, dayWord));
        }

        if (r.Storage != null)
        {
            sb.Append(SectionTitle("Opslag van foto's"));
            sb.Append(StorageBlock(r.Storage));
        }

        // This title is always written. BarChart returns an empty string for an empty series, so
        // the section can be shown with fewer than three charts.
        sb.Append(SectionTitle("Laatste 30 dagen"));
        sb.Append(BarChart("Nieuwe accounts per dag", r.NewAccounts30, Teal, dayWord));
        sb.Append(BarChart("Actieve gebruikers per dag", r.ActiveUsers30, TealMid, dayWord));
        sb.Append(BarChart("Nieuwe uitgaven per dag", r.Expenses30, Teal, dayWord));

        // This guard is needed because WeekChart calls Max on the list, which throws on an empty
        // sequence.
        if (r.AccountsPerWeek.Count > 0)
        {
            sb.Append(SectionTitle("Groei van het aantal accounts (per week)"));
            sb.Append(WeekChart(r.AccountsPerWeek));
        }

        sb.Append(SectionTitle("Details van de week"));
        sb.Append($@"<table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""font:400 14px/1.5 {BodyFont};"">");
        // Row encodes its value, so these joined strings are built as plain text. Language codes
        // are upper-cased, giving for example "NL 4, FR 1".
        sb.Append(Row("Nieuwe accounts per taal", r.NewAccountLanguagesWeek.Count == 0 ? "—"
            : string.Join(", ", r.NewAccountLanguagesWeek.Select(l => $"{l.Label.ToUpperInvariant()} {l.Count}"))));
        sb.Append(Row("E-mailadres bevestigd", $"{r.ConfirmedPercent}% van alle accounts"));
        sb.Append(Row("Nieuwe groepen per soort", r.NewGroupKindsWeek.Count == 0 ? "—"
            : string.Join(", ", r.NewGroupKindsWeek.Select(k => $"{KindLabel(k.Label)} {k.Count}"))));
        sb.Append(Row("Mensen zonder app toegevoegd", Num(r.ParticipantsWithoutAppNewWeek)));
        // The by-kind list is only shown when the by-channel list has entries. It is appended
        // after a " · " separator.
        sb.Append(Row("Gedeeld per kanaal", r.SharesWeekByChannel.Count == 0 ? "—"
            : string.Join(", ", r.SharesWeekByChannel.Select(c => $"{ChannelLabel(c.Label)} {c.Count}")) + " · "
              + string.Join(", ", r.SharesWeekByKind.Select(k => $"{ShareKindLabel(k.Label)} {k.Count}"))));
        sb.Append(Row("Meegedaan via een gedeelde link", r.JoinsWeekByChannel.Count == 0 ? "—"
            : string.Join(", ", r.JoinsWeekByChannel.Select(c => $"{ChannelLabel(c.Label)} {c.Count}"))));
        // Each amount is formatted with its own currency and the amounts are joined with " · ", so
        // totals in different currencies are never added together.
        sb.Append(Row("Bedrag van nieuwe uitgaven", r.ExpenseAmountsWeek.Count == 0 ? "—"
            : string.Join(" · ", r.ExpenseAmountsWeek.Select(a => Money(a.Amount, a.Currency)))));
        // For example, three purchases give "3: Pro maand 2, Groepspas 1".
        sb.Append(Row("Aankopen", r.PurchasesWeek == 0 ? "geen"
            : $"{r.PurchasesWeek}: " + string.Join(", ", r.PurchasesWeekByPlan.Select(p => $"{PlanLabel(p.Label)} {p.Count}"))));
        // The average is only added when one exists. A value of 3.67 is shown as "3,7 / 5" under
        // nl-BE.
        sb.Append(Row("Feedback", r.FeedbackWeek == 0 ? "geen"
            : $"{r.FeedbackWeek} bericht{(r.FeedbackWeek == 1 ? "" : "en")}"
              + (r.AverageScoreWeek is { } avg ? " · gemiddelde score " + avg.ToString("0.0", Nl) + " / 5" : "")));
        sb.Append(Row("Accounts verwijderd", Num(r.AccountsDeletedWeek)
            + " · waarschuwingen inactiviteit: " + Num(r.InactivityWarningsWeek)));
        sb.Append("</table>");

        if (r.LatestFeedback.Count > 0)
        {
            sb.Append(SectionTitle("Laatste feedback"));
            foreach (var f in r.LatestFeedback)
            {
                // Feedback times are printed in UTC with a "UTC" label and are not converted to
                // local time.
                var meta = new List<string> { f.CreatedAtUtc.ToString("d MMM HH:mm", Nl) + " UTC" };
                // The score is clamped to 0–5 for both the filled and the empty stars, so there
                // are always five symbols: 3 gives ★★★☆☆ and 7 gives five filled stars.
                if (f.Score is { } score) meta.Add(new string('★', Math.Clamp(score, 0, 5)) + new string('☆', 5 - Math.Clamp(score, 0, 5)));
                if (!string.IsNullOrWhiteSpace(f.Topic)) meta.Add(f.Topic);
                if (!string.IsNullOrWhiteSpace(f.Platform)) meta.Add(f.Platform);
                // The message is cut to 400 characters before encoding, so the encoded text can be
                // longer than that.
                sb.Append($@"<div style=""margin:0 0 10px;padding:12px 14px;background:{OffWhite};border-left:3px solid {Coral};border-radius:6px;"">
  <p style=""margin:0 0 4px;font:400 12px/1.4 {BodyFont};color:{Muted};"">{E(string.Join(" · ", meta))}</p>
  <p style=""margin:0;font:400 14px/1.5 {BodyFont};color:{Charcoal};"">{E(Shorten(f.Message, 400))}</p>
</div>");
            }
        }

        // This closes the white content cell, the footer row and both outer tables opened in the
        // header. Changes to the header's table structure must match the structure here.
        sb.Append($@"<p style=""margin:24px 0 0;font:400 12px/1.6 {BodyFont};color:{Muted};"">
  Bezoekers van de website zie je in Google Analytics (enkel wie cookies aanvaardt). ""Actief"" betekent: minstens één keer de app gebruikt die dag.
  Bedragen ""verkocht"" zijn lijstprijzen inclusief btw; Paddle en de stores betalen na hun commissie minder uit.
  Paddle = website (ook cadeaus), Google Play = aankopen in de Android-app.
</p>
</td></tr>
<tr><td style=""padding:16px 28px;text-align:center;font:400 12px/1.6 {BodyFont};color:{Muted};"">
  Gemaakt op {E(r.GeneratedAtUtc.ToString("d MMMM yyyy HH:mm", Nl))} UTC · <a href=""{E(baseUrl)}"" style=""color:{Teal};"">privavio.example</a>
</td></tr>
</table>
</td></tr>
</table>
</body>
</html>");
        return sb.ToString();
    }

    private static string SectionTitle(string text) =>
        $@"<p style=""margin:24px 0 10px;font:700 16px/1.3 {HeadingFont};color:{Teal};"">{E(text)}</p>";

    /// <summary>
    /// Label, value and sub are encoded, but trend is inserted as HTML. Callers must encode any
    /// text they put inside the trend markup, as Trend does.
    /// </summary>
    private static string Tile(string label, string value, string sub, string trend) => $@"<td width=""50%"" valign=""top"" style=""padding:5px;"">
  <div style=""background:{TealLight};border-radius:10px;padding:14px 16px;"">
    <p style=""margin:0;font:600 12px/1.4 {BodyFont};color:{Teal};text-transform:uppercase;letter-spacing:.04em;"">{E(label)}</p>
    <p style=""margin:4px 0 2px;font:700 28px/1.2 {HeadingFont};color:{Charcoal};"">{E(value)}</p>
    <p style=""margin:0 0 6px;font:400 13px/1.4 {BodyFont};color:{Muted};"">{E(sub)}</p>
    <p style=""margin:0;font:600 12px/1.4 {BodyFont};"">{trend}</p>
  </div>
</td>";

    /// <summary>
    /// Returns a coloured span comparing two counts. When both are 0 the result is neutral. When
    /// only the previous count is 0 it is marked as new, which avoids a division by zero. Otherwise
    /// it shows the rounded percentage change with an up or down arrow.
    /// </summary>
    public static string Trend(int current, int previous, string what)
    {
        if (current == 0 && previous == 0) return $@"<span style=""color:{Muted};"">— {E(what)}: geen verschil</span>";
        if (previous == 0) return $@"<span style=""color:{Good};"">▲ nieuw · {E(what)}</span>";
        // Multiplying by 100.0 makes this double arithmetic; integer division would cut off the
        // fraction. For example, 12 against 10 gives 20.0 and 10 against 12 gives −16.67.
        var change = (current - previous) * 100.0 / previous;
        // Math.Round rounds half to even by default, so a change of 2.5% becomes 2 and a change of
        // 0.4% becomes 0, which is reported as unchanged.
        var percent = (int)Math.Round(change);
        if (percent == 0) return $@"<span style=""color:{Muted};"">= {E(what)}, gelijk aan vorige week</span>";
        var up = percent > 0;
        return $@"<span style=""color:{(up ? Good : Bad)};"">{(up ? "▲" : "▼")} {Math.Abs(percent)}% {E(what)}</span>";
    }

    /// <summary>
    /// Draws one column per point, scaled so the largest value is 72px high. Max is raised to at
    /// least 1 so an all-zero series does not divide by zero.
    /// </summary>
    private static string BarChart(string title, IReadOnlyList<ReportPoint> points, string color, string dayWord)
    {
        if (points.Count == 0) return string.Empty;
        const int height = 72;
        var max = Math.Max(1, points.Max(p => p.Value));
        var total = points.Sum(p => p.Value);
        // The first and last points give the axis labels, and the last one is highlighted as the
        // reported day, so points are expected oldest first.
        var last = points[^1];
        var sb = new StringBuilder();
        sb.Append($@"<table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""margin:0 0 6px;"">
<tr><td style=""font:600 13px/1.4 {BodyFont};color:{Charcoal};"">{E(title)}</td>
    <td align=""right"" style=""font:400 12px/1.4 {BodyFont};color:{Muted};"">totaal {Num(total)} · max {Num(max)} · {E(dayWord)} <b style=""color:{Coral};"">{Num(last.Value)}</b></td></tr>
</table>
<table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""table-layout:fixed;border-bottom:1px solid {LightGrey};"">
<tr>");
        foreach (var p in points)
        {
            // Zero draws a 2px stub, and other values are at least 3px so they can be told apart
            // from zero. With a max of 40, a value of 10 gives 18px, and a value of 1 gives
            // round(1.8) = 2, which is raised to 3.
            var barHeight = p.Value == 0 ? 2 : Math.Max(3, (int)Math.Round(p.Value * (double)height / max));
            // Only the element that is the same reference as points[^1] is coloured coral. Zero
            // values stay grey even when they are the last point.
            var barColor = p.Value == 0 ? LightGrey : ReferenceEquals(p, last) ? Coral : color;
            var weekend = p.Date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
            // The title attribute gives each column a tooltip with its date and raw value. Weekend
            // columns get a shaded background.
            sb.Append($@"<td valign=""bottom"" title=""{E(p.Date.ToString("d MMM", Nl))}: {p.Value}"" style=""height:{height}px;padding:0 1px;vertical-align:bottom;{(weekend ? "background:" + OffWhite + ";" : "")}"">");
            sb.Append($@"<div style=""height:{barHeight}px;line-height:{barHeight}px;font-size:1px;background:{barColor};border-radius:2px 2px 0 0;"">&nbsp;</div></td>");
        }

        sb.Append($@"</tr>
</table>
<table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""margin:0 0 18px;"">
<tr><td style=""font:400 11px/1.4 {BodyFont};color:{Muted};"">{E(points[0].Date.ToString("d MMM", Nl))}</td>
    <td align=""right"" style=""font:400 11px/1.4 {BodyFont};color:{Muted};"">{E(last.Date.ToString("d MMM", Nl))}</td></tr>
</table>");
        return sb.ToString();
    }

    /// <summary>
    /// Works like BarChart, but scales to 90px and prints each value above its bar. The list must
    /// not be empty, because Max throws on an empty sequence.
    /// </summary>
    private static string WeekChart(IReadOnlyList<ReportWeek> weeks)
    {
        const int height = 90;
        var max = Math.Max(1, weeks.Max(w => w.Value));
        var sb = new StringBuilder();
        sb.Append($@"<table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""table-layout:fixed;""><tr>");
        for (var i = 0; i < weeks.Count; i++)
        {
            var w = weeks[i];
            var barHeight = w.Value == 0 ? 2 : Math.Max(3, (int)Math.Round(w.Value * (double)height / max));
            var barColor = i == weeks.Count - 1 ? Coral : Teal;
            // The extra 18px in the cell height leaves room for the value label above a bar of
            // full height.
            sb.Append($@"<td valign=""bottom"" align=""center"" style=""height:{height + 18}px;padding:0 3px;vertical-align:bottom;"">");
            sb.Append($@"<div style=""font:600 11px/1.2 {BodyFont};color:{Charcoal};padding-bottom:2px;"">{Num(w.Value)}</div>");
            sb.Append($@"<div style=""height:{barHeight}px;line-height:{barHeight}px;font-size:1px;background:{barColor};border-radius:3px 3px 0 0;"">&nbsp;</div></td>");
        }
        sb.Append("</tr><tr>");
        foreach (var w in weeks)
            sb.Append($@"<td align=""center"" style=""padding-top:4px;font:400 10px/1.3 {BodyFont};color:{Muted};border-top:1px solid {LightGrey};"">{E(w.WeekStart.ToString("d/M", Nl))}</td>");
        sb.Append("</tr></table>");
        return sb.ToString();
    }

    /// <summary>
    /// The URL is HTML-encoded inside the href, so ampersands in query strings come out as
    /// entities.
    /// </summary>
    private static string Button(string url, string label, string note) => $@"<table role=""presentation"" cellspacing=""0"" cellpadding=""0"" style=""margin:0 0 4px;"">
<tr><td style=""background:{Coral};border-radius:8px;"">
  <a href=""{E(url)}"" style=""display:inline-block;padding:11px 20px;font:600 15px/1.2 {HeadingFont};color:#FFFFFF;text-decoration:none;"">{E(label)}</a>
</td></tr>
</table>
<p style=""margin:0 0 8px;font:400 12px/1.4 {BodyFont};color:{Muted};"">{E(note)}</p>";

    /// <summary>
    /// A count of 0 shows a dash whatever the gross amount is. Otherwise it shows the amount with
    /// the count below it, for example "2 aankopen". The count line resets the weight to 400, so
    /// bold only affects the amount in the totals row.
    /// </summary>
    internal static string SalesCell(int count, decimal gross, bool bold = false)
    {
        var style = $@"padding:7px 0 7px 8px;border-bottom:1px solid {LightGrey};white-space:nowrap;{(bold ? "font-weight:700;" : "")}";
        string content = count == 0
            ? $@"<span style=""color:{Muted};"">—</span>"
            : $@"{E(Money(gross))}<br/><span style=""font-size:12px;color:{Muted};font-weight:400;"">{Num(count)} aankop{(count == 1 ? "" : "en")}</span>";
        return $@"<td align=""right"" style=""{style}"">{content}</td>";
    }

    private static string SalesTable(IReadOnlyList<ReportSales> channels, string dayWord)
    {
        var headerStyle = $@"style=""padding:0 0 6px 8px;font:600 12px/1.4 {BodyFont};color:{Teal};text-transform:uppercase;letter-spacing:.04em;border-bottom:1px solid {LightGrey};""";
        var sb = new StringBuilder();
        sb.Append($@"<table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""font:400 14px/1.4 {BodyFont};color:{Charcoal};"">");
        // The Replace removes the left padding from the first header cell so it lines up with the
        // label cells below. It depends on the exact substring in headerStyle, so changing one
        // without the other silently does nothing.
        sb.Append($@"<tr><td {headerStyle.Replace("padding:0 0 6px 8px", "padding:0 0 6px 0")}>Kanaal</td><td align=""right"" {headerStyle}>{E(Capitalize(dayWord))}</td><td align=""right"" {headerStyle}>Deze week</td><td align=""right"" {headerStyle}>Totaal</td></tr>");
        foreach (var c in channels)
        {
            sb.Append($@"<tr><td style=""padding:7px 0;border-bottom:1px solid {LightGrey};"">{E(SalesChannelLabel(c.Channel))}</td>");
            sb.Append(SalesCell(c.CountDay, c.GrossDay));
            sb.Append(SalesCell(c.CountWeek, c.GrossWeek));
            sb.Append(SalesCell(c.CountTotal, c.GrossTotal));
            sb.Append("</tr>");
        }
        // The totals row is only added for two or more channels, since a single channel would
        // repeat its own row. Each column is summed separately; counts of 1 and 2 give 3.
        if (channels.Count > 1)
        {
            sb.Append($@"<tr><td style=""padding:7px 0;border-bottom:1px solid {LightGrey};font-weight:700;"">Samen</td>");
            sb.Append(SalesCell(channels.Sum(c => c.CountDay), channels.Sum(c => c.GrossDay), bold: true));
            sb.Append(SalesCell(channels.Sum(c => c.CountWeek), channels.Sum(c => c.GrossWeek), bold: true));
            sb.Append(SalesCell(channels.Sum(c => c.CountTotal), channels.Sum(c => c.GrossTotal), bold: true));
            sb.Append("</tr>");
        }
        sb.Append("</table>");
        return sb.ToString();
    }

    private static string StorageBlock(StorageUsage s)
    {
        var sb = new StringBuilder();
        // An error replaces only the photo meter and bucket table. The database meter and the disk
        // line below are still drawn.
        if (s.Error != null)
        {
            sb.Append($@"<p style=""margin:0 0 10px;font:400 14px/1.5 {BodyFont};color:{Bad};"">{E(s.Error)}</p>");
        }
        else
        {
            var quota = s.QuotaBytes is { } q ? " van " + Bytes(q) : "";
            sb.Append(Meter("Foto's in " + s.Location, Bytes(s.UsedBytes) + quota, s.UsedPercent));
            // When WeeksUntilFull has no value, the sentence just ends with a period. 520 weeks,
            // which is ten times 52, or more is described as over ten years; anything shorter goes
            // through FullIn.
            var added = s.BytesAddedWeek != 0
                ? $"+{Bytes(s.BytesAddedWeek)} deze week" + (s.WeeksUntilFull is { } w ? (w >= 520 ? " · aan dit tempo nog meer dan 10 jaar ruimte." : " · aan dit tempo vol over ongeveer " + FullIn(w) + ".") : ".")
                : "Deze week niets bijgekomen.";
            sb.Append($@"<p style=""margin:0 0 10px;font:400 13px/1.5 {BodyFont};color:{Muted};"">{E(added)}</p>");
            sb.Append($@"<table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""font:400 14px/1.5 {BodyFont};"">");
            foreach (var b in s.Buckets)
                sb.Append(Row(BucketLabel(b.Name), $"{Bytes(b.Bytes)} · {b.Files.ToString("#,0", Nl)} bestand{(b.Files == 1 ? "" : "en")}" + (b.BytesAddedWeek > 0 ? " · +" + Bytes(b.BytesAddedWeek) + " deze week" : "")));
            sb.Append("</table>");
        }

        if (s.DatabaseBytes is { } dbUsed)
        {
            var dbQuota = s.DatabaseQuotaBytes is { } dq ? " van " + Bytes(dq) : "";
            sb.Append($@"<div style=""height:12px;line-height:12px;font-size:1px;"">&nbsp;</div>").Append(Meter("Database", Bytes(dbUsed) + dbQuota, s.DatabasePercent));
        }

        // The disk line needs both values and a total above zero.
        if (s.ServerDiskFreeBytes is { } disk && s.ServerDiskTotalBytes is { } total && total > 0)
            sb.Append($@"<p style=""margin:10px 0 0;font:400 13px/1.5 {BodyFont};color:{Muted};"">Schijf van de API-server: {E(Bytes(disk))} vrij van {E(Bytes(total))}.</p>");

        return sb.ToString();
    }

    /// <summary>
    /// Percent drives the bar width, which is clamped to 0–100, and the colour: 90 or more is red,
    /// 70 or more is coral, anything else is teal. A null percent compares false against both
    /// thresholds, and no percentage or bar is drawn. A value of 120 prints "120%" but draws a full
    /// bar.
    /// </summary>
    private static string Meter(string label, string value, int? percent)
    {
        var width = Math.Clamp(percent ?? 0, 0, 100);
        var color = percent >= 90 ? Bad : percent >= 70 ? Coral : Teal;
        var right = percent is null ? "" : $" · <b style=\"color:{color};\">{percent}%</b>";
        var sb = new StringBuilder();
        sb.Append($@"<table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""margin:0 0 6px;"">
<tr><td style=""font:600 13px/1.4 {BodyFont};color:{Charcoal};"">{E(label)}</td>
    <td align=""right"" style=""font:400 13px/1.4 {BodyFont};color:{Charcoal};"">{E(value)}{right}</td></tr>
</table>");
        if (percent is not null)
        {
            sb.Append($@"<table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" style=""table-layout:fixed;background:{LightGrey};border-radius:5px;margin:0 0 6px;""><tr>");
            // The filled cell is skipped at 0% and the empty cell at 100%, so no cell is given a
            // zero width.
            if (width > 0) sb.Append($@"<td width=""{width}%"" style=""height:10px;line-height:10px;font-size:1px;background:{color};border-radius:5px;"">&nbsp;</td>");
            if (width < 100) sb.Append($@"<td style=""height:10px;line-height:10px;font-size:1px;"">&nbsp;</td>");
            sb.Append("</tr></table>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Takes the higher of the photo and database percentages, counting an absent value as 0. The
    /// warning starts at 80, between the meter's coral and red thresholds: 65 and 82 give "⚠ opslag
    /// 82%".
    /// </summary>
    public static string? StorageWarning(StorageUsage? s)
    {
        if (s == null) return null;
        var worst = new[] { s.UsedPercent, s.DatabasePercent }.Where(p => p.HasValue).Select(p => p!.Value).DefaultIfEmpty(0).Max();
        return worst >= 80 ? $"⚠ opslag {worst}%" : null;
    }

    /// <summary>
    /// Gives a rough Dutch duration. For example, 5 gives "5 weken", 30 gives round(6.9) = "7
    /// maanden", and 200 gives "3,8 jaar". Negative input falls into the "&lt; 9" branch.
    /// </summary>
    private static string FullIn(int weeks) => weeks switch
    {
        0 => "minder dan een week",
        1 => "1 week",
        < 9 => $"{weeks} weken",
        < 104 => $"{(int)Math.Round(weeks / 4.345)} maanden",
        _ => (weeks / 52.0).ToString("0.#", Nl) + " jaar"
    };

    /// <summary>
    /// Uses 1024-based units and gives one decimal only below 10 MB. For example, 500 gives "500
    /// B", 1800 gives "2 kB", 5,000,000 gives "4,8 MB" and 3 GiB gives "3,00 GB" under nl-BE.
    /// </summary>
    public static string Bytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0", Nl) + " kB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString(bytes < 10L * 1024 * 1024 ? "0.0" : "0", Nl) + " MB";
        return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00", Nl) + " GB";
    }

    /// <summary>
    /// Both cells are encoded, so callers must pass plain text, not markup.
    /// </summary>
    private static string Row(string label, string value) => $@"<tr><td style=""padding:7px 0;border-bottom:1px solid {LightGrey};color:{Muted};width:45%;vertical-align:top;"">{E(label)}</td>
    <td style=""padding:7px 0;border-bottom:1px solid {LightGrey};color:{Charcoal};vertical-align:top;"">{E(value)}</td></tr>";

    /// <summary>
    /// Under nl-BE, 12345 becomes "12.345".
    /// </summary>
    private static string Num(int value) => value.ToString("#,0", Nl);

    /// <summary>
    /// EUR is matched without regard to case and placed in front; other currencies go after the
    /// number. For example, 1234.5 gives "€ 1.234,50" and 12.5 USD gives "12,50 USD".
    /// </summary>
    private static string Money(decimal amount, string currency = "EUR")
    {
        var number = amount.ToString("#,0.00", Nl);
        return currency.Equals("EUR", StringComparison.OrdinalIgnoreCase) ? "€ " + number : number + " " + currency;
    }

    /// <summary>
    /// A "gift_" prefix is removed and the rest is labelled again, so "gift_pro_yearly" becomes
    /// "cadeau Pro jaar". Unknown codes are shown as they are.
    /// </summary>
    private static string PlanLabel(string plan) => plan switch
    {
        "group_pass" => "Groepspas",
        "pro_monthly" => "Pro maand",
        "pro_yearly" => "Pro jaar",
        "pro_lifetime" => "Pro Lifetime",
        "club_yearly" => "Vereniging",
        _ when plan.StartsWith("gift_", StringComparison.Ordinal) => "cadeau " + PlanLabel(plan[5..]),
        _ => plan
    };

    /// <summary>
    /// Like the other label maps below, codes it does not know pass through unchanged.
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    {
        "trip" => "reis",
        "household" => "huishouden",
        "team" => "team",
        "family" => "gezin",
        "work" => "werk",
        "club" => "vereniging",
        "general" => "algemeen",
        _ => kind
    };

    private static string SalesChannelLabel(string channel) => channel switch
    {
        "paddle" => "Paddle (website)",
        "google_play" => "Google Play",
        "app_store" => "App Store",
        "microsoft_store" => "Microsoft Store",
        _ => channel
    };

    private static string BucketLabel(string name) => name switch
    {
        "receipts" => "Bonnetjes",
        "avatars" => "Profielfoto's",
        "group-images" => "Groepsfoto's",
        _ => name
    };

    /// <summary>
    /// SpecifyKind is needed because ConvertTimeFromUtc throws for a value whose Kind is Local. If
    /// the zone cannot be found or conversion fails, the UTC time is returned unchanged.
    /// </summary>
    private static DateTime Brussels(DateTime utc)
    {
        try
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Brussels");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);
        }
        catch { return utc; }
    }

    /// <summary>
    /// nl-BE day names are lowercase, for example "zaterdag", so the header label needs its first
    /// letter capitalised.
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0], Nl) + s[1..];

    /// <summary>
    /// The text is cut to max characters, any trailing whitespace before the cut is removed, and
    /// one ellipsis character is added.
    /// </summary>
    private static string Shorten(string s, int max) => s.Length <= max ? s : s[..max].TrimEnd() + "…";

    /// <summary>
    /// Null becomes an empty string before encoding, so callers can pass optional fields directly.
    /// </summary>
    private static string E(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
    /// <summary>
    /// Maps short share-channel codes to display names; unknown codes are shown as they are.
    /// </summary>
    private static string ChannelLabel(string channel) => channel switch
    {
        "wa" => "WhatsApp",
        "share" => "deelmenu",
        "copy" => "gekopieerd",
        "qr" => "QR-code",
        "mail" => "e-mail",
        "tg" => "Telegram",
        "sms" => "sms",
        _ => channel
    };
    /// <summary>
    /// Maps share kinds to Dutch plural nouns, because they are printed after a count in the
    /// details table.
    /// </summary>
    private static string ShareKindLabel(string kind) => kind switch
    {
        "invite" => "uitnodigingen",
        "status" => "stand van zaken",
        "pdf" => "pdf's",
        "payment" => "betaalverzoeken",
        "reminder" => "herinneringen",
        "gift" => "cadeaus",
        "referral" => "aanbevelingen",
        _ => kind
    };
}
