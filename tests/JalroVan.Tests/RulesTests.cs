/*
 * Checks rules that need no running host, since the class belongs to no collection: trial and key
 * counting, the encoding of field values for remote calls, parsing numbers, checking the URL
 * prefix, and checking short link input.
 */
using System;
using System.Linq;
using JalroVan.ControlTemplates.JalroVan;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using My;
using Xunit;

namespace JalroVan.Tests
{
    public class RulesTests
    {
        [Fact]
        public void TrialCountsDaysFromInstallTimeAndThenLocks()
        {
            var noKeys = new string[0];
            // 10.5 days into a 30-day trial leaves 19.5 days, and the expected 20 shows that a
            // part day left counts as a whole one.
            Assert.Equal(20, Licensing.TrialPeriodRemain(DateTime.Now.AddDays(-10.5), noKeys));
            Assert.True(Licensing.LicensingApplicationUnlocked(SPFarm.Local, DateTime.Now.AddDays(-29.5), noKeys));

            Assert.Equal(0, Licensing.TrialPeriodRemain(DateTime.Now.AddDays(-31), noKeys));
            // At exactly 30 days the trial is already over, and at 31 days it reports 0 remaining.
            Assert.False(Licensing.IsTrialPeriodAvailable(DateTime.Now.AddDays(-30), noKeys));
            // One full key is needed for the one deployed server; a key that is in no table counts for nothing.
            Assert.Equal(1, Licensing.RequiredLicensesCount(SPFarm.Local));
            // Neither a key of the right shape nor an empty string passes, so after the trial the
            // application stays locked.
            var madeUpKeys = new[] { "AAAA-BBBB-CCCC", "" };
            Assert.Empty(Licensing.GetRightLicenseKeys(madeUpKeys));
            Assert.False(Licensing.LicensingApplicationUnlocked(SPFarm.Local, DateTime.Now.AddDays(-40), madeUpKeys));
        }

        [Theory]
        [InlineData(SPFieldType.Text, "Short link ü &<;>")]
        [InlineData(SPFieldType.Number, "42.5")]
        [InlineData(SPFieldType.Boolean, true)]
        [InlineData(SPFieldType.Boolean, false)]
        [InlineData(SPFieldType.Text, null)]
        [InlineData(SPFieldType.Number, null)]
        public void FieldValuesSurviveTheRemoteEncoding(SPFieldType type, object value)
        {
            // Attributes cannot hold decimals, so number cases arrive as strings and are parsed
            // with the invariant culture; "42.5" becomes 42.5m. Null goes through unchanged.
            object sent = type == SPFieldType.Number && value != null ? decimal.Parse((string)value, System.Globalization.CultureInfo.InvariantCulture) : value;
            var encoded = RemoteCallerFunctions.GetListItemStringValueBase64FromObject(type, sent);
            // Decoding must give back the same type as well as the same value.
            Assert.Equal(sent, RemoteCallerFunctions.GetListItemObjectValueFromStringBase64(type, encoded));
        }

        [Fact]
        public void DatesAndGuidsSurviveTheRemoteEncoding()
        {
            var guid = Guid.NewGuid();
            Assert.Equal(guid, RemoteCallerFunctions.GetListItemObjectValueFromStringBase64(SPFieldType.Guid,
                RemoteCallerFunctions.GetListItemStringValueBase64FromObject(SPFieldType.Guid, guid.ToString())));

            // Dates travel in UTC, to the second, and arrive marked as UTC, so sending them back does not shift them.
            var date = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);
            var decoded = (DateTime)RemoteCallerFunctions.GetListItemObjectValueFromStringBase64(SPFieldType.DateTime,
                RemoteCallerFunctions.GetListItemStringValueBase64FromObject(SPFieldType.DateTime, date));
            Assert.Equal(DateTimeKind.Utc, decoded.Kind);
            // A local time comes back as the same moment in UTC.
            Assert.Equal(date.ToUniversalTime(), decoded);
        }

        [Fact]
        public void NumbersParseWithEitherDecimalMark()
        {
            // Accepts a comma as the thousands separator with a dot as the decimal mark, and the
            // reverse in the next line.
            Assert.Equal(1234.5m, "1,234.5".TryParse<decimal>());
            Assert.Equal(1234567.8m, "1.234.567,8".TryParse<decimal>());
        }

        [Fact]
        public void UrlPrefixAllowsOnlyLettersDigitsAndNoSystemWords()
        {
            Assert.True(Shared.CheckUrlPrefixCharacters("go2"));
            Assert.False(Shared.CheckUrlPrefixCharacters("go-2"));
            Assert.False(Shared.CheckUrlPrefixCharacters("go/"));

            // The system words match regardless of case, and "Shared Documents" is refused both
            // with a space and with %20.
            Assert.True(Shared.CheckUrlPrefixWords("links"));
            Assert.False(Shared.CheckUrlPrefixWords("_layouts"));
            Assert.False(Shared.CheckUrlPrefixWords("LISTS"));
            Assert.False(Shared.CheckUrlPrefixWords("Shared Documents"));
            Assert.False(Shared.CheckUrlPrefixWords("shared%20documents"));
        }

        private static bool Check(string url, string name, string[] existedNames, out string shortUrlName, out string shortUrl, out string urlError, out string nameError)
        {
            string formError, setName = name, setShortUrl = "";
            var result = UserControlNewEditUrlReplace.CheckInputAndGenerateNameAndShortUrl(false, url, existedNames,
                () => setName, it => setName = it, it => setShortUrl = it, () => "http://content/go/" + setName,
                out formError, out urlError, out nameError);
            shortUrlName = setName;
            shortUrl = setShortUrl;
            return result;
        }

        [Fact]
        public void ShortLinkInputIsCheckedAndAnEmptyNameGetsTheFirstFreeNumber()
        {
            string name, shortUrl, urlError, nameError;
            var taken = new[] { "1", "2", "abc" };

            // An empty name gets the lowest number not in use: with "1" and "2" taken it becomes
            // "3", and the short URL is built from that name.
            Assert.True(Check("http://host/page.aspx", "", taken, out name, out shortUrl, out urlError, out nameError));
            Assert.Equal("3", name);
            Assert.Equal("http://content/go/3", shortUrl);

            Assert.False(Check("not a url", "x", taken, out name, out shortUrl, out urlError, out nameError));
            Assert.Equal("Incorrect url.", urlError);

            Assert.False(Check("http://host/", "abc", taken, out name, out shortUrl, out urlError, out nameError));
            Assert.Equal("This name already existed.", nameError);
            // When the name is refused, the short URL is never set.
            Assert.Equal("", shortUrl);

            Assert.False(Check("http://host/", "a b", taken, out name, out shortUrl, out urlError, out nameError));
            Assert.Equal("Only letters or digits allowed.", nameError);
        }
    }
}
