/*
 * Each test gets a new instance, so the constructor saves the prefix "go" on the settings page
 * each time. It then adds a Replaced Urls item with a random name that points at the content
 * site's /target and has no clicks. Tests request /go/<name> on the content site and read
 * clicksCount back through the Central Administration web service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using My;
using Xunit;

namespace JalroVan.Tests
{
    [Collection("host")]
    public class RedirectTests
    {
        private readonly SPSServiceInfo mServiceInfo = Shared.GetServiceInfoCentralAdministration();
        /// <summary>
        /// Eight random hex characters keep this instance's item apart from items made by other
        /// tests.
        /// </summary>
        private readonly string mName = "r" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly int mId;

        public RedirectTests()
        {
            var settingsUrl = HostFixture.mCentralAdministrationUrl + "/_layouts/JalroVan/PageSettings.aspx";
            new FormClient().Get(settingsUrl).Post(settingsUrl, new Dictionary<string, string> { { "txtUrlPrefix", "go" }, { "btnSave", "Save" } });
            mId = ReplacedUrls().Items.AddRange(new[] { new[]
            {
                new ValuesGroup<string, object> { mVal1 = "shortUrlName", mVal2 = mName },
                new ValuesGroup<string, object> { mVal1 = "urlToReplace", mVal2 = HostFixture.mContentUrl + "/target" },
                new ValuesGroup<string, object> { mVal1 = "clicksCount", mVal2 = "0" },
            } }).Single().ID;
        }

        private SPSList ReplacedUrls()
        {
            return new SPSWeb(mServiceInfo).Lists.Single(it => it.Name.EndsWith(" Replaced Urls"));
        }

        private object Clicks()
        {
            return ReplacedUrls().Items.Single(it => it.ID == mId)["clicksCount"];
        }

        private static FormClient Visit(string path)
        {
            return new FormClient().Get(HostFixture.mContentUrl + path);
        }

        [Fact]
        public void ShortLinkRedirectsAndCountsTheClicks()
        {
            Assert.Equal(HostFixture.mContentUrl + "/target", Visit("/go/" + mName).mLocation);
            Assert.Equal(1m, Clicks());
            // The prefix and the name both match regardless of case, and this second visit raises
            // the count to 2.
            Assert.Equal(302, Visit("/GO/" + mName.ToUpper()).mStatus);
            Assert.Equal(2m, Clicks());

            // With considerTheClicks False the link still redirects but the count stays at 2. The
            // finally block turns counting back on for the later tests.
            Shared.ListPropertiesSetProperty(mServiceInfo, "considerTheClicks", "False");
            try
            {
                Assert.Equal(302, Visit("/go/" + mName).mStatus);
                Assert.Equal(2m, Clicks());
            }
            finally
            {
                Shared.ListPropertiesSetProperty(mServiceInfo, "considerTheClicks", "True");
            }
        }

        [Fact]
        public void OtherRequestsPassThrough()
        {
            // Another prefix, an unknown name, an extra path segment and an .asmx ending each get
            // 404 instead of a redirect.
            foreach (var path in new[] { "/link/" + mName, "/go/unknown" + mName, "/go/" + mName + "/deeper", "/go/" + mName + ".asmx" })
            {
                Assert.Equal(404, Visit(path).mStatus);
            }
            Assert.Equal(200, Visit("/_layouts/JalroVan/PageNewEditUrlReplace.aspx?CustomListItemURL=NewItem.aspx").mStatus);
            // None of those requests counted a click.
            Assert.Equal(0m, Clicks());
        }

        [Fact]
        public void ExpiredTrialWithoutKeysRedirectsNothing()
        {
            var installedTime = Shared.ListPropertiesGetProperty(mServiceInfo, "installedTime");
            // installedTime is kept as ticks; 31 days back is past the 30-day trial, so with no
            // keys nothing redirects and the log records why.
            Shared.ListPropertiesSetProperty(mServiceInfo, "installedTime", DateTime.Now.AddDays(-31).Ticks.ToString());
            try
            {
                Assert.Equal(404, Visit("/go/" + mName).mStatus);
                Assert.Contains("License not installed.", HostFixture.EventLogText());
                Assert.Equal(0m, Clicks());
            }
            finally
            {
                Shared.ListPropertiesSetProperty(mServiceInfo, "installedTime", installedTime);
            }
        }
    }
}
