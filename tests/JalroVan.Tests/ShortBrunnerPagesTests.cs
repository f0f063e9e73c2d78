/*
 * Drives the pages under /_layouts/ShortBrunner/ on the content site. UpdateFarm posts a security
 * password, a maximum number of short URLs and the limit checkbox, and Review.aspx shows the
 * maximum and the current count.
 */
using System.Collections.Generic;
using Xunit;

namespace JalroVan.Tests
{
    [Collection("host")]
    public class ShortBrunnerPagesTests
    {
        private const string mPagesUrl = HostFixture.mContentUrl + "/_layouts/ShortBrunner/";

        private static FormClient UpdateFarm(string password, string shortUrlsMaximal)
        {
            var url = mPagesUrl + "UpdateFarm.aspx?JalroVanMode=farm&JalroVanId=7";
            return new FormClient().Get(url).Post(url, new Dictionary<string, string>
            {
                { "resultSecurityPassword", password }, { "txtShortUrlsMaximal", shortUrlsMaximal }, { "chkIsShortUrlsLimitToMaximal", "on" }, { "btnSubmit", "Update" },
            });
        }

        private static FormClient ActivateSite()
        {
            var url = mPagesUrl + "ActiveSite.aspx";
            return new FormClient().Get(url).Post(url, new Dictionary<string, string> { { "resultSecurityPassword", "secret" }, { "btnSubmit", "Activate" } });
        }

        [Fact]
        public void UpdateFarmSavesWithTheSecurityPasswordOnly()
        {
            // The right password redirects to Default.aspx with the same mode and ID.
            Assert.Equal("/_layouts/ShortBrunner/Default.aspx?JalroVanMode=farm&JalroVanId=7", UpdateFarm("secret", "50").mLocation);
            Assert.Equal("Security password is not correct, please check it and try again.", UpdateFarm("wrong", "60").Text("lblMessage"));
            // The wrong password stored nothing, so the maximum stays 50.
            Assert.Equal("50", new FormClient().Get(mPagesUrl + "Review.aspx").Text("lblShortUrlsMaximal"));
        }

        [Fact]
        public void ActiveSiteCountsUpToTheMaximum()
        {
            UpdateFarm("secret", "50");
            var count = int.Parse(new FormClient().Get(mPagesUrl + "Review.aspx").Text("lblShortUrlsCount"));
            // Setting the maximum to the current count plus one leaves room for exactly one
            // activation. The first activation redirects, and the second is refused with the
            // maximum message.
            UpdateFarm("secret", (count + 1).ToString());

            Assert.Equal(302, ActivateSite().mStatus);
            Assert.StartsWith("Number of already created Short URLs already equals to maximum", ActivateSite().Text("lblMessage"));
            Assert.Equal((count + 1).ToString(), new FormClient().Get(mPagesUrl + "Review.aspx").Text("lblShortUrlsCount"));
        }
    }
}
