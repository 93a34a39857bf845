/*
 * Checks the email builders. Each test calls a builder's URL helpers, BuildHtml and BuildSubject
 * with fixed inputs, then asserts on substrings of the result, so the tests pin wording, HTML
 * encoding and URL escaping rather than layout. NoRawKeys runs over every body to catch a text
 * that came out as its key or with an unfilled placeholder. The overview tests share the model
 * from Overview and vary it with `with` expressions. The owner-report test uses the report from
 * Owner. Assertions such as Equal and Contains are called unqualified.
 */
using System.Net;
using PrivaVio.Core.Services;
using PrivaVio.Core.Utilities;

namespace PrivaVio.Core.Tests;

public class EmailTests
{
    const string Base = "https://app.example/";

    /// <summary>A text missing from Email/en.json shows up as its bare key (e.g. invite_title) or a left-over placeholder.</summary>
    static void NoRawKeys(string text)
    {
        // Matches any lowercase word joined by an underscore, so real body text must avoid such
        // words too, not only unresolved keys.
        DoesNotMatch(@"\b[a-z]+_[a-z_]+\b", text);
        // Only the first positional placeholder is looked for.
        DoesNotContain("{0}", text);
    }

    [Fact]
    public void Invitation_names_inviter_group_and_code()
    {
        // The inviter "Bob <b>" and group "Trip & Co" exercise HTML encoding and the code "AB C"
        // exercises URL escaping. With "xx" as the language, the assertions still expect lang="en"
        // and English text.
        var html = InvitationEmailBuilder.BuildHtml("ann@example.com", "Bob <b>", "Trip & Co", "AB C", Base, "xx");
        Contains("<html lang=\"en\">", html);
        // The ampersand must reach the HTML as "&amp;".
        Contains("has invited you to join <strong>Trip &amp; Co</strong>", html);
        // The space in the code becomes %20 in the query string.
        Contains("https://app.example/invite.html?code=AB%20C", html);
        Contains("This invitation was sent to ann@example.com.", html);
        NoRawKeys(html);
        // The group name comes first, then the inviter.
        Equal("Bob invited you to Trip on PrivaVio", InvitationEmailBuilder.BuildSubject("Trip", "Bob"));
    }

    [Fact]
    public void Confirmation_links_to_the_verify_route()
    {
        // The "&" in the token is escaped to %26 so it stays inside the token parameter. The
        // verify route is a hash fragment after the query.
        var url = ConfirmationEmailBuilder.ConfirmUrl(Base, "t&k");
        Equal("https://app.example/app/?token=t%26k#/verify", url);
        var html = ConfirmationEmailBuilder.BuildHtml("Ann", "ann@example.com", url, Base, "en-GB");
        Contains("Hi Ann,", html);
        // The body states a fixed validity of 7 days, while the reset mail below takes its
        // duration as an argument.
        Contains("This link is valid for 7 days.", html);
        Contains("href=\"https://app.example/app/?token=t%26k#/verify\"", html);
        NoRawKeys(html);
        // With "de" the subject is still the English text, as this assertion requires.
        Equal("Confirm your email address", ConfirmationEmailBuilder.BuildSubject("de"));
    }

    [Fact]
    public void Password_reset_email()
    {
        var url = PasswordResetEmailBuilder.ResetUrl(Base, "abc");
        Equal("https://app.example/app/?token=abc#/reset", url);
        // 30 is the link's validity in minutes and appears in the body as "30 minutes".
        var html = PasswordResetEmailBuilder.BuildHtml("Ann", "ann@example.com", url, Base, 30, "en");
        Contains("This link is valid for 30 minutes.", html);
        NoRawKeys(html);
        Equal("Reset your PrivaVio password", PasswordResetEmailBuilder.BuildSubject("en"));
    }

    [Fact]
    public void Inactivity_warning_gives_the_deletion_date()
    {
        var html = InactivityEmailBuilder.BuildHtml("Ann", "ann@example.com", new DateTime(2026, 8, 5), Base, "en");
        // The expected sentence is HTML-encoded here so it matches the builder's encoded output.
        Contains(WebUtility.HtmlEncode("so it will be deleted on 5 August 2026."), html);
        Contains("href=\"https://app.example/app/#/login\"", html);
        NoRawKeys(html);
        // With "fr" as the language, FormatDate still gives the English day-month-year form.
        Equal("5 August 2026", InactivityEmailBuilder.FormatDate(new DateTime(2026, 8, 5), "fr"));
        Equal("Your PrivaVio account will soon be deleted", InactivityEmailBuilder.BuildSubject("en"));
    }

    [Fact]
    public void Amount_reminder_email()
    {
        var group = Guid.NewGuid();
        // The group id goes into the hash route with pending=1 appended.
        Equal($"https://app.example/app/#/g/{group}?pending=1", AmountReminderEmailBuilder.GroupUrl(Base, group));
        var html = AmountReminderEmailBuilder.BuildHtml("Ann", "ann@example.com", "Hotel", "Trip", new DateTime(2026, 3, 11),
            1234.5m, "EUR", "Bob", group, Base, "en");
        // The quotes around the expense name must appear as &quot;.
        Contains("The expense &quot;Hotel&quot; in Trip from 11 March 2026", html);
        // 1234.5m in EUR is shown with a thousands separator and two decimals.
        Contains("Estimated: € 1,234.50", html);
        Contains("Bob asked us to send you this reminder.", html);
        NoRawKeys(html);
        // With no estimate and a whitespace-only requester name, the "Estimated" and "asked us"
        // lines are both left out.
        var plain = AmountReminderEmailBuilder.BuildHtml("Ann", "a@example.com", "Hotel", "Trip", DateTime.Today, null, "EUR", " ", group, Base, "en");
        DoesNotContain("Estimated", plain);
        DoesNotContain("asked us", plain);
        Equal("Amount needed for \"Hotel\"", AmountReminderEmailBuilder.BuildSubject("Hotel", "en"));
    }

    /// <summary>
    /// Three ids, new for each test run, shared by Overview and the overview tests.
    /// </summary>
    static readonly Guid Ann = Guid.NewGuid(), Bob = Guid.NewGuid(), Cid = Guid.NewGuid();

    /// <summary>
    /// The recipient is Bob with a default balance of -20, which drives the "you owe" subject. Only
    /// the first transfer carries an IBAN and an EPC payload, so one QR image is expected. The
    /// second transfer is a bank-less payment to Bob.
    /// </summary>
    static OverviewEmailModel Overview(decimal bobBalance = -20m) => new()
    {
        Language = "en", Currency = "EUR", GroupName = "Trip", SenderName = "Ann Smith", RecipientId = Bob, RecipientName = "Bob Jones",
        PublicBaseUrl = Base, From = new DateTime(2026, 3, 1), To = new DateTime(2026, 3, 31),
        TotalSpent = 120m, ExpenseCount = 2, RecipientPaid = 30m, RecipientShare = 45m,
        Balances = [new(Ann, "Ann", 25m), new(Bob, "Bob", bobBalance), new(Cid, "Cid", -5m)],
        Transfers = [new(Bob, "Bob", Ann, "Ann", 25m, "BE68 5390 0754 7034", "A. Smith",
            EpcQrPayload.Build("A. Smith", "BE68539007547034", 25m, "PrivaVio - Trip"), "PrivaVio - Trip"), new(Cid, "Cid", Bob, "Bob", 5m)],
        Categories = [new("Food", 1, 90m)],
        Expenses = [new(new DateTime(2026, 3, 10), "Dinner", "Food", "Ann", 90m, 30m, false)],
    };

    [Fact]
    public void Overview_carries_balance_steps_and_inline_sepa_qr()
    {
        var mail = OverviewEmailBuilder.Build(Overview());
        // A non-breaking space separates the euro sign from the amount.
        Equal("Trip: you owe €\u00A020.00", mail.Subject);
        // Single also asserts that exactly one inline image exists.
        var qr = Single(mail.InlineImages);
        Equal(("sepa-qr-1", "sepa-qr-1.png", "image/png"), (qr.ContentId, qr.FileName, qr.MediaType));
        // The image bytes are sniffed as PNG by ReceiptRules.
        Equal(ReceiptRules.Png, ReceiptRules.DetectContentType(qr.Content));
        // Build references the QR by content id, whereas BuildHtml at the end of this test embeds
        // the same image as a data URI.
        Contains("src=\"cid:sepa-qr-1\"", mail.Html);
        foreach (var text in new[] { "Hi Bob,", "Pay Ann", "Cid pays you", "A. Smith", "1 Mar 2026 – 31 Mar 2026" })
            Contains(WebUtility.HtmlEncode(text), mail.Html);
        NoRawKeys(mail.Html);
        Contains("src=\"" + qr.DataUri + "\"", OverviewEmailBuilder.BuildHtml(Overview()));
    }

    /// <summary>
    /// A balance of 0.004 is below one cent and gives the "all square" subject. A non-null
    /// CopyForManagerName adds a prefix with the recipient's full name, "Bob Jones", not the
    /// manager's.
    /// </summary>
    [Theory]
    [InlineData(12.5, null, "Trip: you get €\u00A012.50 back")]
    [InlineData(0.004, null, "Trip: you're all square")]
    [InlineData(-20, "Ann", "[Copy for Bob Jones] Trip: you owe €\u00A020.00")]
    public void Overview_subject_follows_the_balance(double balance, string? copyFor, string subject) =>
        Equal(subject, OverviewEmailBuilder.BuildSubject(Overview((decimal)balance) with { CopyForManagerName = copyFor }));

    [Fact]
    public void Overview_for_managed_person()
    {
        // For a managed recipient, the body names the manager and adds an unsubscribe link. The
        // pending hotel estimate adds the "Amounts still to come" block, and IncludeExpenses false
        // keeps the Dinner expense out.
        var html = OverviewEmailBuilder.Build(Overview() with
        {
            RecipientIsManaged = true, ManagerName = "Ann", UnsubscribeUrl = "https://app.example/u/x", IncludeExpenses = false,
            PendingExpenses = [new(new DateTime(2026, 3, 11), "Hotel", "Ann", false, 40m)],
        }).Html;
        foreach (var text in new[] { "Ann manages your account in Trip", "Amounts still to come", "Estimated: €\u00A040.00",
                     "Ann takes care of this payment for you.", "Stop receiving these emails" })
            Contains(WebUtility.HtmlEncode(text), html);
        DoesNotContain("Dinner", html);
        NoRawKeys(html);
    }

    /// <summary>
    /// 85 of a 100-byte quota in the receipts bucket is what triggers the storage warning in the
    /// subject.
    /// </summary>
    static OwnerReport Owner(bool today) => new()
    {
        Day = new DateOnly(2026, 5, 4), IsToday = today, GeneratedAtUtc = new DateTime(2026, 5, 4, 10, 0, 0, DateTimeKind.Utc),
        AccountsNewDay = 1, ActiveDay = 5, ExpensesDay = 2, PurchasesDay = 1, GrossDay = 4.99m,
        Storage = new StorageUsage { QuotaBytes = 100, Buckets = [new("receipts", 3, 85, 5)] },
    };

    [Fact]
    public void Owner_report_sums_up_the_day_in_dutch()
    {
        // Each part of the Dutch subject comes from Owner: one new account, 5 active, 2 expenses,
        // 4.99 gross sold, and 85% storage with a warning sign.
        Equal("PrivaVio dagrapport 4 mei · +1 account · 5 actief · 2 uitgaven · € 4,99 verkocht · ⚠ opslag 85%",
            OwnerReportEmailBuilder.BuildSubject(Owner(false)));
        // The link is built from the API base, a token and an expiry 31 days ahead. The href check
        // encodes it because the builder writes it HTML-encoded into the attribute.
        var live = OwnerReportLinks.LiveUrl("https://api.example", "tok", DateTime.UtcNow.AddDays(31));
        var html = OwnerReportEmailBuilder.BuildHtml(Owner(true), Base, live);
        // IsToday true gives the "today" heading, and the long date includes the weekday.
        Contains("Stand van vandaag", html);
        Contains("Maandag 4 mei 2026", html);
        Contains("href=\"" + WebUtility.HtmlEncode(live) + "\"", html);
        // With 79 of 100 used no warning is returned, while the 85 in Owner yields "opslag 85%".
        Null(OwnerReportEmailBuilder.StorageWarning(new StorageUsage { QuotaBytes = 100, Buckets = [new("receipts", 1, 79, 0)] }));
    }
}
