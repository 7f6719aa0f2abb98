/*
 * Checks UtilityWeb's date helpers, which read month/day/year text in a fixed US format as local
 * time and return UTC, and write UTC values back out in US Central time. It also covers telling
 * address-like user names from plain ones and filling an e-mail template's tokens. The culture
 * test changes the current culture and restores it in finally, so later tests keep the one they
 * started with.
 */
using System;
using System.Globalization;
using Xunit;

public class UtilityWebTests
{
    [Fact]
    public void SetDtTimeParsesUsFormatLocalTimeToUtc()
    {
        DateTime utc = UtilityWeb.SetDtTime("12/18/2026 03:05 PM");
        Assert.Equal(DateTimeKind.Utc, utc.Kind);
        Assert.Equal(new DateTime(2026, 12, 18, 15, 5, 0), utc.ToLocalTime());
        // ISO-style text throws FormatException rather than being read, so only the one pattern is
        // accepted.
        Assert.Throws<FormatException>(() => UtilityWeb.SetDtTime("2026-12-18 15:05"));
    }

    [Fact]
    public void SetDateAddsTimeOfDayAndGivesUtcOrNullForEmpty()
    {
        DateTime? utc = UtilityWeb.SetDate("12/18/2026");
        Assert.Equal(DateTimeKind.Utc, utc.Value.Kind);
        DateTime local = utc.Value.ToLocalTime();
        Assert.Equal(new DateTime(2026, 12, 18), local.Date);
        // Without a time in the text, the result takes the current time of day, so the local clock
        // part lies within a minute before now.
        Assert.InRange(DateTime.Now.TimeOfDay - local.TimeOfDay, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        // Empty text gives null rather than throwing.
        Assert.Null(UtilityWeb.SetDate(""));
    }

    [Fact]
    public void SetDtTimeAndSetDateParseUsTextUnderAnotherCulture()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH"); // Thai AM/PM designators and Buddhist calendar
        try
        {
            // The same result as under the test's own culture, so parsing does not follow the
            // current culture's calendar or AM/PM designators.
            Assert.Equal(new DateTime(2026, 12, 18, 15, 5, 0), UtilityWeb.SetDtTime("12/18/2026 03:05 PM").ToLocalTime());
            Assert.Equal(new DateTime(2026, 12, 18), UtilityWeb.SetDate("12/18/2026").Value.ToLocalTime().Date);
        }
        finally
        {
            // Restored in finally so a failed assertion cannot leave the process on the changed
            // culture.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData("2026-12-18T21:05:00", "12/18/2026 03:05 PM", "12/18/2026")] // CST, UTC-6
    [InlineData("2026-07-01T20:05:00", "07/01/2026 03:05 PM", "07/01/2026")] // CDT, UTC-5
    [InlineData("2026-12-18T03:00:00", "12/17/2026 09:00 PM", "12/17/2026")] // the day before in Central
    public void FormatsUtcInCentralStandardTime(string utc, string dateTime, string date)
    {
        // Parsing text with no offset gives an Unspecified kind, so SpecifyKind marks it UTC
        // before formatting.
        DateTime value = DateTime.SpecifyKind(DateTime.Parse(utc, System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc);
        Assert.Equal(dateTime, UtilityWeb.FormatDtTime(value));
        Assert.Equal(date, UtilityWeb.FormatDate(value));
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("pR10.1.2.3", true)]
    [InlineData("::1", true)]
    [InlineData("alice", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void GetisIPUserTellsIpNamesFromUserNames(string name, bool isIP)
    {
        // Dotted or colon-separated numbers count as addresses, even behind a few letters; a plain
        // word, empty text and null give false.
        Assert.Equal(isIP, UtilityWeb.GetisIPUser(name));
    }

    [Fact]
    public void EmailBodyReplaceFillsEveryToken()
    {
        string body = "<title>#title#</title><h1>#headline#</h1>#EmailOpeningSalutationStart# Ann#EmailOpeningSalutationEnd#"
            + "<div>#TopRight#</div><p>#MainMessage#</p>#EmailClosingSalutation#<a>#EmailFooterLink1#</a><a>#EmailFooterLink2#</a>#footer#";
        // Arguments follow the tokens' order in the template: title, headline, salutation start
        // and end, top right, main message, closing, two footer links, footer.
        string filled = UtilityWeb.EmailBodyReplace(body, "Order", "Shipped", "Dear", ",", "No. 42", "Your order is on its way.",
            "Regards", "http://127.0.0.1/help", "http://127.0.0.1/unsubscribe", "Shop Inc.");
        Assert.Equal("<title>Order</title><h1>Shipped</h1>Dear Ann,<div>No. 42</div><p>Your order is on its way.</p>Regards"
            + "<a>http://127.0.0.1/help</a><a>http://127.0.0.1/unsubscribe</a>Shop Inc.", filled);
    }
}
