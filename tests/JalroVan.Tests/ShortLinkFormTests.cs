/*
 * Uses the short link form on the content site to create, edit and show items, and checks the
 * results through the Central Administration web service by item ID. Create posts the new form and
 * reads the new ID from the redirect address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using My;
using Xunit;

namespace JalroVan.Tests
{
    [Collection("host")]
    public class ShortLinkFormTests
    {
        private const string mFormUrl = HostFixture.mContentUrl + "/_layouts/JalroVan/PageNewEditUrlReplace.aspx?CustomListItemURL=";

        private static SPSList ReplacedUrls
        {
            get { return new SPSWeb(Shared.GetServiceInfoCentralAdministration()).Lists.Single(it => it.Name.EndsWith(" Replaced Urls")); }
        }

        private static SPSListItem Stored(int id)
        {
            return ReplacedUrls.Items.Single(it => it.ID == id);
        }

        private static int Create(string url, string name)
        {
            var client = new FormClient().Get(mFormUrl + "NewItem.aspx");
            client.Post(mFormUrl + "NewItem.aspx", new Dictionary<string, string> { { "txtReplacedTo", url }, { "txtShortUrlName", name }, { "btnSave", "Save" } });
            // The location holds "&ID=<n>" followed by more parameters; the number is the text
            // between "&ID=" and the next "&".
            return int.Parse(client.mLocation.Split(new[] { "&ID=" }, StringSplitOptions.None)[1].Split('&')[0]);
        }

        [Fact]
        public void CreatesALinkToTheReferringPageAndShowsIt()
        {
            // A random page name makes sure the referring address can only have come from this
            // test.
            var referer = HostFixture.mContentUrl + "/SitePages/Page" + Guid.NewGuid().ToString("N") + ".aspx";
            // With HPSUCustomAction=True the form fills the target URL from the Referer header.
            var url = mFormUrl + "NewItem.aspx&HPSUCustomAction=True";
            var client = new FormClient().Get(url, referer);
            Assert.Equal(referer, client.Text("txtReplacedTo"));

            // No txtReplacedTo is posted, so the stored URL comes from the filled-in field. The
            // empty name gets a generated number, which also becomes the Title.
            client.Post(url, new Dictionary<string, string> { { "txtShortUrlName", "" }, { "txtShortUrlDescription", "a page" }, { "btnSave", "Save" } });
            Assert.Equal(302, client.mStatus);
            Assert.StartsWith("/_layouts/JalroVan/PageNewEditUrlReplace.aspx?CustomListItemURL=DispForm.aspx&ID=", client.mLocation);
            Assert.EndsWith("&IsDlg=1", client.mLocation);

            var id = int.Parse(client.mLocation.Split(new[] { "&ID=" }, StringSplitOptions.None)[1].Split('&')[0]);
            var item = Stored(id);
            var name = (string)item["shortUrlName"];
            Assert.True(int.Parse(name) > 0);
            Assert.Equal(name, item["Title"]);
            Assert.Equal(referer, item["urlToReplace"]);
            Assert.Equal("a page", item["description"]);
            // "user1" is the user the host runs requests as.
            Assert.Equal("user1", item["authorText"]);
            Assert.Equal(0m, item["clicksCount"]);

            // The location is a path, so it is joined to the content site address.
            client.Get(HostFixture.mContentUrl + client.mLocation);
            Assert.Equal(referer, client.Text("lblReplacedTo"));
            Assert.EndsWith("/" + name, client.Text("lblShortUrl"));
        }

        [Fact]
        public void EditsALinkThroughTheListFormWebPart()
        {
            var name = "e" + Guid.NewGuid().ToString("N");
            var id = Create(HostFixture.mContentUrl + "/before", name);
            // Edits through the list's own EditForm on Central Administration, which hosts this
            // form in its web part.
            var url = HostFixture.mCentralAdministrationUrl + "/Lists/" + ReplacedUrls.Name + "/EditForm.aspx?ID=" + id;
            // The click count is set before the edit so that the check below can show the edit
            // kept it.
            Stored(id)["clicksCount"] = "5";

            var client = new FormClient().Get(url);
            Assert.Equal(HostFixture.mContentUrl + "/before", client.Text("txtReplacedTo"));
            Assert.Equal(name, client.Text("txtShortUrlName"));
            // Only the target URL is posted; the name keeps its earlier value.
            client.Post(url, new Dictionary<string, string> { { "txtReplacedTo", HostFixture.mContentUrl + "/after" }, { "btnSave", "Save" } });
            Assert.Equal(302, client.mStatus);
            Assert.Contains("/DispForm.aspx?ID=" + id + "&IsDlg=1", client.mLocation);
            Assert.Equal(HostFixture.mContentUrl + "/after", Stored(id)["urlToReplace"]);
            // An edit keeps the clicks counted so far.
            Assert.Equal(5m, Stored(id)["clicksCount"]);
        }

        [Fact]
        public void WrongInputAndMissingItemsOrSettingsAreShown()
        {
            var taken = "t" + Guid.NewGuid().ToString("N");
            Create(HostFixture.mContentUrl + "/taken", taken);
            var client = new FormClient().Get(mFormUrl + "NewItem.aspx");
            // Each save starts a new client holding the page from the first load, so every post
            // sends the same form state.
            Func<string, string, FormClient> save = (url, name) => new FormClient { mPage = client.mPage }.Post(mFormUrl + "NewItem.aspx",
                new Dictionary<string, string> { { "txtReplacedTo", url }, { "txtShortUrlName", name }, { "btnSave", "Save" } });
            Assert.Equal("Incorrect url.", save("not an url", "x").Text("lblTxtReplacedToError"));
            Assert.Equal("This name already existed.", save(HostFixture.mContentUrl + "/x", taken).Text("lblTxtShortUrlNameError"));
            Assert.Equal("Only letters or digits allowed.", save(HostFixture.mContentUrl + "/x", "a-b").Text("lblTxtShortUrlNameError"));

            // ID 99999 belongs to no item, so both the edit and the display forms show the
            // warning.
            Assert.Equal("Can't find list item.", new FormClient().Get(mFormUrl + "EditForm.aspx&ID=99999").Text("lblWarning"));
            Assert.Equal("Can't find list item.", new FormClient().Get(mFormUrl + "DispForm.aspx&ID=99999").Text("lblWarning"));

            var serviceInfo = Shared.GetServiceInfoCentralAdministration();
            var settings = Shared.ListPropertiesGetProperty(serviceInfo, "urlReplacement");
            // Replaces the settings with random GUIDs that match nothing and keeps the "go"
            // prefix. The finally block puts the old value back for other tests.
            Shared.ListPropertiesSetProperty(serviceInfo, "urlReplacement", Guid.NewGuid() + Shared.GetDelimiter(1) + Guid.NewGuid() + Shared.GetDelimiter(1) + "go");
            try
            {
                Assert.Equal("Url replacement settings not set.", new FormClient().Get(mFormUrl + "NewItem.aspx").Text("lblWarning"));
            }
            finally
            {
                Shared.ListPropertiesSetProperty(serviceInfo, "urlReplacement", settings);
            }
        }
    }
}
