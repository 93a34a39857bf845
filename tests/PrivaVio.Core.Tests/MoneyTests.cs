/*
 * Checks the money helpers with fixed inputs. It covers EPC (SEPA) QR payloads and their PNG
 * rendering, IBAN and email validation and normalising, exchange-rate arithmetic, and parsing of
 * the ECB daily rate file. It also covers pocket-money splits and bookings, wallet summaries, and
 * payment-link handling. Most tests are single assertions or theories over inline rows. The
 * pocket-money tests share the Allowance Pocket, whose child and creator ids are fixed per run.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;
using PrivaVio.Core.Services;
using PrivaVio.Core.Utilities;

namespace PrivaVio.Core.Tests;

public class MoneyTests
{
    /// <summary>
    /// Kept in its spaced form so the tests can show that Build and the validators strip spaces and
    /// case.
    /// </summary>
    const string Iban = "BE68 5390 0754 7034";

    [Fact]
    public void Epc_payload_has_the_sepa_transfer_lines()
    {
        // Lines run in this order: service tag, version, character set, transfer type, then an
        // empty BIC, the trimmed name, the bare uppercase IBAN and the amount as EUR with two
        // decimals. Two empty lines come before the remittance text.
        Equal("BCD\n002\n1\nSCT\n\nAnn Smith\nBE68539007547034\nEUR12.50\n\n\nPrivaVio - Trip",
            EpcQrPayload.Build(" Ann Smith ", Iban.ToLowerInvariant(), 12.5m, "PrivaVio - Trip"));
        // A given BIC fills the fifth line. Without remittance text, the trailing lines are
        // dropped after the amount.
        Equal("BCD\n002\n1\nSCT\nGEBABEBB\nAnn\nBE68539007547034\nEUR0.01",
            EpcQrPayload.Build("Ann", Iban, 0.01m, null, "GEBABEBB"));
        // An 80-character name is cut to 70 on the name line, the sixth after splitting.
        Equal(new string('x', 70), EpcQrPayload.Build(new string('x', 80), Iban, 1m, "a\r\nb")!.Split('\n')[5]);
    }

    /// <summary>
    /// A changed check digit in the IBAN and an amount below one cent each make Build return null.
    /// </summary>
    [Theory]
    [InlineData("Ann", "BE68 5390 0754 7035", 10)]
    [InlineData("Ann", Iban, 0.001)]
    public void Epc_payload_refused(string name, string iban, double amount) =>
        Null(EpcQrPayload.Build(name, iban, (decimal)amount, "x"));

    [Fact]
    public void Qr_png_encodes_a_payload_as_png()
    {
        var png = QrPng.Create(EpcQrPayload.Build("Ann", Iban, 5m, "Trip"));
        // An empty payload gives null instead of an image.
        Equal(ReceiptRules.Png, ReceiptRules.DetectContentType(png));
        Null(QrPng.Create(""));
    }

    [Theory]
    [InlineData("de89-3704-0044-0532-0130-00", true)]
    [InlineData("DE89 3704 0044 0532 0130 01", false)]
    [InlineData("BE68539007547", false)]
    public void Iban_checksum_and_shape(string iban, bool valid) => Equal(valid, IbanValidator.IsValid(iban));

    [Fact]
    public void Iban_is_stored_bare_and_shown_in_blocks_of_four() =>
        Equal(("DE89370400440532013000", "DE89 3704 0044 0532 0130 00"),
            (IbanValidator.Normalize(" de89-3704 0044 0532 0130 00"), IbanValidator.Format("de89370400440532013000")));

    [Theory]
    [InlineData("zoë@bücher.de", true)]
    [InlineData("ann@example", false)]
    [InlineData("ann..lee@example.com", false)]
    public void Email_address_shape(string email, bool valid) => Equal(valid, EmailAddressRules.IsValid(email));

    [Fact]
    public void Email_addresses_compare_trimmed_and_case_blind()
    {
        // Normalising trims and lowercases. A null side never compares equal.
        Equal("ann@example.com", EmailNormalizer.Normalize("  Ann@Example.COM "));
        True(EmailNormalizer.EqualsNormalized("ANN@example.com", " ann@example.com"));
        False(EmailNormalizer.EqualsNormalized("ann@example.com", null));
    }

    [Theory]
    [InlineData(" usd ", true)]
    [InlineData("XYZ", false)]
    public void Expense_currencies(string code, bool accepted) => Equal(accepted, ExchangeRates.IsExpenseCurrency(code));

    [Fact]
    public void Rates_cross_through_the_euro_and_convert_to_cents()
    {
        // 1.95583 / 1.17 = 1.6716495726…, kept to eight decimals. A zero rate throws instead of
        // giving a result.
        Equal(1.67164957m, ExchangeRates.CrossRate(1.17m, 1.95583m));
        Throws<ArgumentOutOfRangeException>(() => ExchangeRates.CrossRate(1.17m, 0m));
        // 10 × 1.0055 = 10.055, rounded to cents as 10.06.
        Equal(10.06m, ExchangeRates.Convert(10m, 1.0055m));
        Equal("SEK", ExchangeRates.Normalize(" sek "));
        // 4.995 + 4.995 + 5.01 rounds to 15.01: the cent comes off the share rounded up the most.
        Equal([4.99m, 5.00m, 5.01m], ExchangeRates.ConvertShares([3.33m, 3.33m, 3.34m], 1.5m, 15.00m));
    }

    [Fact]
    public void Converted_shares_close_a_gap_wider_than_their_count() =>
        Equal([5.03m, 5.02m], ExchangeRates.ConvertShares([5m, 5m], 1m, 10.05m));

    [Fact]
    public void Ecb_daily_file_yields_rates_per_euro()
    {
        // USD is kept and "jpy" is uppercased. The zero rate, the two-letter code and the whole
        // cube with an unparsable time are dropped.
        const string xml = """
            <gesmes:Envelope xmlns:gesmes="http://www.gesmes.org/xml/2002-08-01" xmlns="http://www.ecb.int/vocabulary/2002-08-01/eurofxref">
              <Cube>
                <Cube time="2026-07-09"><Cube currency="USD" rate="1.17"/><Cube currency="jpy" rate="171.5"/><Cube currency="GBP" rate="0"/><Cube currency="XX" rate="2"/></Cube>
                <Cube time="bad"><Cube currency="CHF" rate="0.93"/></Cube>
              </Cube>
            </gesmes:Envelope>
            """;
        var day = new DateOnly(2026, 7, 9);
        Equal([(day, "USD", 1.17m), (day, "JPY", 171.5m)], ExchangeRates.ParseEcb(xml));
        // ToList forces the sequence to be read, so the XmlException surfaces inside the
        // assertion.
        ThrowsAny<System.Xml.XmlException>(() => ExchangeRates.ParseEcb("<Cube").ToList());
    }

    static readonly Guid Child = Guid.NewGuid(), Mum = Guid.NewGuid(), Dad = Guid.NewGuid();
    static readonly Allowance Pocket = new() { Id = Guid.NewGuid(), GroupId = Guid.NewGuid(), ChildUserId = Child, CreatedByUserId = Mum };

    [Fact]
    public void Pocket_money_splits_over_givers_in_whole_cents()
    {
        // 10 over three givers is 3.33 each with one cent left over, which goes to the first. Zero
        // givers gives an empty split.
        Equal([3.34m, 3.33m, 3.33m], PocketMoneyRules.Split(10m, 3));
        Empty(PocketMoneyRules.Split(10m, 0));
        // A deduction counts as negative credit and an extra as positive.
        Equal((-4m, 4m), (PocketMoneyRules.CreditOf("deduction", 4m), PocketMoneyRules.CreditOf("extra", 4m)));
    }

    [Fact]
    public void Pocket_money_entry_books_confirmed_rows_per_giver()
    {
        var now = DateTime.UtcNow;
        // 0.02 over three givers splits as 0.01, 0.01, 0.00, and the zero row is not booked, so
        // two rows remain. Allowance rows run from the child to each giver. With no actor passed,
        // the creator is the allowance's creator. All rows share one booking id.
        var rows = PocketMoneyRules.Booking(Pocket, [Mum, Dad, Guid.NewGuid()], "allowance", 0.02m, now.Date, "EUR", "week 1", null, now);
        Equal(2, rows.Count);
        All(rows, r => True(r is { Amount: 0.01m, Status: "confirmed", AllowanceKind: "allowance", FromUserId: var f, CreatedByUserId: var c }
            && f == Child && c == Mum && r.AllowanceBookingId == rows[0].AllowanceBookingId && r.AllowanceId == Pocket.Id));
        Equal([Mum, Dad], rows.Select(r => r.ToUserId));

        // A deduction runs the other way, from giver to child, and records the given actor as
        // creator.
        var deduction = PocketMoneyRules.Booking(Pocket, [Mum], "deduction", 4m, now.Date, "EUR", null, Dad, now).Single();
        Equal((Mum, Child, Dad), (deduction.FromUserId, deduction.ToUserId, deduction.CreatedByUserId));
    }

    [Fact]
    public void Settle_with_maps_child_to_givers()
    {
        var now = DateTime.UtcNow;
        var rows = PocketMoneyRules.Booking(Pocket, [Mum, Dad], "allowance", 10m, now.AddDays(-7), "EUR", null, null, now)
            .Concat(PocketMoneyRules.Booking(Pocket, [Mum], "deduction", 2m, now, "EUR", null, null, now)).ToList();
        // Only the child becomes a key. The deduction row from Mum to the child adds no key for
        // Mum. Givers keep booking order.
        var map = PocketMoneyRules.SettleWith(rows);
        Equal([Child], map.Keys);
        Equal([Mum, Dad], map[Child]);
    }

    [Fact]
    public void Wallet_sums_income_and_spending_apart()
    {
        var d = new DateTime(2026, 5, 1);
        // Received is 10 + 5 = 15, and spent is the 3 of the negative row. The zero payout counts
        // in neither.
        var s = WalletRules.Summarise([new("allowance", d, 10m, "Week"), new("expense", d.AddDays(2), -3m, "Ice"),
            new("extra", d.AddDays(2), 5m, "Gift"), new("payout", d.AddDays(1), 0m, "Zero")]);
        Equal((15m, 3m, 12m), (s.Received, s.Spent, s.Balance));
        // Newest first: the two rows of the same day keep their input order, then day +1, then day
        // 0.
        Equal(["expense", "extra", "payout", "allowance"], s.Movements.Select(m => m.Kind));
        Equal("allowance", WalletRules.Summarise(s.Movements, newestFirst: false).Movements[0].Kind);
    }

    [Theory]
    [InlineData(" paypal.me/Ann ", "https://paypal.me/Ann", null)]
    [InlineData("", null, null)]
    [InlineData("http://paypal.me/ann", null, "Enter a web link that starts with https://.")]
    [InlineData("https://pay.ledger-app.example/ann", null, "Enter the link of your own payment service.")]
    public void Payment_links_are_https_links_of_another_service(string input, string? link, string? error) =>
        Equal((link, error), PaymentLinks.Normalize(input));

    [Fact]
    public void Payment_links_with_amount()
    {
        // "pay.example/" plus 300 characters is over the 300-character limit.
        Equal("The link can be at most 300 characters.", PaymentLinks.Normalize("pay.example/" + new string('a', 300)).Error);
        // The www prefix is dropped, and the amount goes in as "12.50" with the uppercased
        // currency. For the other host, amount and trimmed, escaped description become path
        // segments in EUR only. Another currency or a zero amount returns the link unchanged.
        Equal("https://paypal.me/ann/12.50USD", PaymentLinks.WithAmount("https://www.paypal.me/ann", 12.5m, "usd"));
        Equal("https://bunq.me/ann/12.50/Trip%2FDinner", PaymentLinks.WithAmount("https://bunq.me/ann", 12.5m, "EUR", " Trip/Dinner "));
        Equal("https://bunq.me/ann", PaymentLinks.WithAmount("https://bunq.me/ann", 12.5m, "USD"));
        Equal("https://paypal.me/ann", PaymentLinks.WithAmount("https://paypal.me/ann", 0m, "EUR"));
    }

    [Theory]
    [InlineData("https://www.paypal.me/ann", "PayPal")]
    [InlineData("https://www.pay.example/ann", "pay.example")]
    [InlineData("not a link", "not a link")]
    public void Payment_service_name(string link, string name) => Equal(name, PaymentLinks.ServiceName(link));
}
