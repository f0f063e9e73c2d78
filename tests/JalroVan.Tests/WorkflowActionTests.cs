/*
 * Runs the workflow step through RunWorkflowAction.ashx on the content site, passes its inputs in
 * the query string, and reads the response body as the resulting short URL. The constructor saves
 * the "go" prefix before each test so the expected address is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using My;
using Xunit;

namespace JalroVan.Tests
{
    [Collection("host")]
    public class WorkflowActionTests
    {
        private static SPSList ReplacedUrls
        {
            get { return new SPSWeb(Shared.GetServiceInfoCentralAdministration()).Lists.Single(it => it.Name.EndsWith(" Replaced Urls")); }
        }

        /// <summary>
        /// Runs the step in the host (example/RunWorkflowAction.ashx) on the content site; the answer is ShortUrl.
        /// </summary>
        private static string Run(string query)
        {
            return new FormClient().Get(HostFixture.mContentUrl + "/RunWorkflowAction.ashx?" + query).mPage;
        }

        public WorkflowActionTests()
        {
            var settingsUrl = HostFixture.mCentralAdministrationUrl + "/_layouts/JalroVan/PageSettings.aspx";
            new FormClient().Get(settingsUrl).Post(settingsUrl, new Dictionary<string, string> { { "txtUrlPrefix", "go" }, { "btnSave", "Save" } });
        }

        [Fact]
        public void StepStoresAShortLinkThatRedirects()
        {
            var name = "w" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The target URL is encoded, and the "+" in the description decodes to a space, giving
            // "by workflow".
            var shortUrl = Run("UrlToReplace=" + HttpUtility.UrlEncode(HostFixture.mContentUrl + "/workflow") + "&ShortUrlName=" + name + "&ShortUrlDescription=by+workflow");
            Assert.Equal(HostFixture.mContentUrl + "/go/" + name, shortUrl);
            // Requesting the returned short URL redirects to the stored target.
            Assert.Equal(HostFixture.mContentUrl + "/workflow", new FormClient().Get(shortUrl).mLocation);
            var item = ReplacedUrls.Items.Single(it => (string)it["shortUrlName"] == name);
            Assert.Equal("by workflow", item["description"]);
            Assert.Equal("user1", item["authorText"]);
        }

        [Fact]
        public void StepRefusesATakenNameOrABadUrl()
        {
            var name = "w" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Run("UrlToReplace=" + HttpUtility.UrlEncode(HostFixture.mContentUrl + "/first") + "&ShortUrlName=" + name);
            var count = ReplacedUrls.Items.Count();

            // A taken name, and in the next line a bad URL, both return an empty string. The count
            // staying the same shows that neither call added an item.
            Assert.Equal("", Run("UrlToReplace=" + HttpUtility.UrlEncode(HostFixture.mContentUrl + "/second") + "&ShortUrlName=" + name));
            // Prefixing the name with "x" keeps it free, so only the URL is at fault.
            Assert.Equal("", Run("UrlToReplace=not+an+url&ShortUrlName=x" + name));
            Assert.Equal(count, ReplacedUrls.Items.Count());
        }
    }
}
