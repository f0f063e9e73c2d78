/*
 * Posts the settings page on Central Administration and checks what is stored in the list
 * properties and what the page shows afterwards. Save loads the page, then posts a prefix, a key
 * that is in no key table, and the Save button.
 */
using System.Collections.Generic;
using My;
using Xunit;

namespace JalroVan.Tests
{
    [Collection("host")]
    public class SettingsScreenTests
    {
        private const string mPageUrl = HostFixture.mCentralAdministrationUrl + "/_layouts/JalroVan/PageSettings.aspx";

        private static FormClient Save(string urlPrefix)
        {
            var client = new FormClient().Get(mPageUrl);
            return client.Post(mPageUrl, new Dictionary<string, string> { { "txtUrlPrefix", urlPrefix }, { "txtLicenses", "AAAA-BBBB" }, { "btnSave", "Save" } });
        }

        [Fact]
        public void SavedPrefixIsStoredAndShownAgain()
        {
            var client = Save("go");
            Assert.Equal(200, client.mStatus);
            Assert.Equal("", client.Text("lblTxtUrlPrefixError"));

            client.Get(mPageUrl);
            Assert.Equal("go", client.Text("txtUrlPrefix"));
            // The stored key is dropped, so the page still reports the trial.
            Assert.Equal("Trial period. 30 days remained.", client.Text("lblStatus"));
            // The prefix is stored as the last delimited part of urlReplacement.
            Assert.EndsWith(Shared.GetDelimiter(1) + "go", Shared.ListPropertiesGetProperty(Shared.GetServiceInfoCentralAdministration(), "urlReplacement"));
            // A key that is in no key table is dropped on save.
            Assert.Equal("", Shared.ListPropertiesGetProperty(Shared.GetServiceInfoCentralAdministration(), "licenses"));
        }

        [Fact]
        public void RejectedPrefixShowsWhyAndIsNotStored()
        {
            Save("go");
            Assert.Equal("Allowed only letters or digits.", Save("go-1").Text("lblTxtUrlPrefixError"));
            Assert.Equal("System words not allowed.", Save("Lists").Text("lblTxtUrlPrefixError"));
            // Neither rejected prefix replaced the "go" saved first.
            Assert.Equal("go", new FormClient().Get(mPageUrl).Text("txtUrlPrefix"));
        }
    }
}
