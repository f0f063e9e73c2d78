/*
 * Activates and removes the web and web application features on the farm the host runs, and checks
 * what each leaves behind. It also sends list item changes through the Central Administration web
 * service and reads them back.
 */
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using My;
using Xunit;

namespace JalroVan.Tests
{
    [Collection("host")]
    public class InstallTests
    {
        /// <summary>
        /// Pairs a field's internal name (mVal1) with its value (mVal2), the shape that ItemAdd,
        /// AddRange and the batch changes take.
        /// </summary>
        private static ValuesGroup<string, object> Value(string name, object value)
        {
            return new ValuesGroup<string, object> { mVal1 = name, mVal2 = value };
        }

        [Fact]
        public void WebFeatureCreatesTheListsKeepsTheirItemsAndRemovesThemOnFullRemove()
        {
            // The test process's own farm: the content root web, as an administrator activates it there.
            var spWeb = new SPSite(HostFixture.mContentUrl).RootWeb;
            spWeb.Features.Add(Consts.mFeatureWebGuid);

            // Single throws on zero or several matches, so these lookups also prove that
            // activation creates exactly one list with each title suffix.
            var replacedUrls = spWeb.Lists.Single(it => it.Title.EndsWith(" Replaced Urls"));
            var properties = spWeb.Lists.Single(it => it.Title.EndsWith(" Properties"));
            var columns = replacedUrls.Fields.Select(it => it.InternalName).ToArray();
            // Subset lets the list carry other fields besides those named here.
            Assert.Subset(columns.ToHashSet(), new[] { "Title", "urlToReplace", "urlToReplaceListGuid", "urlToReplaceListItemId", "shortUrlName", "description", "authorText", "clicksCount" }.ToHashSet());
            Assert.Equal("Short Url Name", replacedUrls.Fields["LinkTitle"].Title);
            Assert.Equal(Consts.ApplicationVersion.ToString(), Shared.ListPropertiesGetProperty(spWeb, "activatedApplicationVersion"));
            Assert.NotNull(Shared.SettingInstalledTimeGet(spWeb));
            Assert.Equal(new[] { "JalroVanListMenu", "JalroVanSiteMenu" }, spWeb.UserCustomActions.Select(it => it.Name).OrderBy(it => it));

            // An item added before a plain removal must still be there after reactivation, as the
            // check on the urlToReplace value shows.
            Threading.List.ItemAdd(ref replacedUrls, new[] { Value("Title", "kept"), Value("shortUrlName", "kept"), Value("urlToReplace", "http://127.0.0.1/kept") });
            // Without the full-removing property, removal takes away the custom actions but keeps
            // the lists.
            spWeb.Features.Remove(Consts.mFeatureWebGuid, true);
            Assert.Empty(spWeb.UserCustomActions);
            spWeb.Features.Add(Consts.mFeatureWebGuid);
            replacedUrls = spWeb.Lists.Single(it => it.Title.EndsWith(" Replaced Urls"));
            Assert.Equal("http://127.0.0.1/kept", replacedUrls.Items.Cast<SPListItem>().Single()["urlToReplace"]);

            // With this property set first, the removal also deletes the lists, so the web ends up
            // with none.
            spWeb.Properties[Consts.mInstallerFullRemovingKeyName] = Consts.mInstallerFullRemovingKeyValue;
            spWeb.Features.Remove(Consts.mFeatureWebGuid, true);
            Assert.Empty(spWeb.Lists);
            Assert.Empty(spWeb.UserCustomActions);
            // Only proves that the Properties list existed before the full removal.
            Assert.NotNull(properties);
        }

        [Fact]
        public void WebApplicationFeatureAddsAndRemovesItsWebConfigModifications()
        {
            var spWebApplication = SPWebService.ContentService.WebApplications.Single();
            spWebApplication.Features.Add(Consts.mFeatureWebApplicationGuid);
            // Ordinal ordering fixes the expected order by character codes, whatever the culture.
            Assert.Equal(new[] { "configuration/SharePoint/SafeControls", "configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes", "configuration/system.webServer/modules" },
                spWebApplication.WebConfigModifications.Select(it => it.Path).OrderBy(it => it, System.StringComparer.Ordinal));
            Assert.Contains(spWebApplication.WebConfigModifications, it => it.Value.Contains("type=\"JalroVan.JalroVanHttpModule, JalroVan,"));

            spWebApplication.Features.Remove(Consts.mFeatureWebApplicationGuid, true);
            Assert.Empty(spWebApplication.WebConfigModifications);
        }

        [Fact]
        public void ListItemsRoundTripThroughTheWebServiceOfCentralAdministration()
        {
            var serviceInfo = Shared.GetServiceInfoCentralAdministration();
            var list = new SPSWeb(serviceInfo).Lists.Single(it => it.Name.EndsWith(" Replaced Urls"));
            // clicksCount is sent as the string "0" and comes back as decimal 0m, which shows that
            // the service converts number fields to decimal.
            var added = list.Items.AddRange(new[] { new[] { Value("Title", "roundtrip"), Value("shortUrlName", "roundtrip"), Value("urlToReplace", "http://127.0.0.1/a"), Value("clicksCount", "0") } }).Single();
            Assert.Equal("http://127.0.0.1/a", added["urlToReplace"]);
            Assert.Equal(0m, added["clicksCount"]);
            Assert.Contains(@"SHAREPOINT\system", (string)added["Author"]);

            added["urlToReplace"] = "http://127.0.0.1/b";
            // Reads the item again through a new SPSWeb, so the value must come from the server
            // after the indexer set it.
            var reread = new SPSWeb(serviceInfo).Lists.Single(it => it.ID == list.ID).Items.Single(it => it.ID == added.ID);
            Assert.Equal("http://127.0.0.1/b", reread["urlToReplace"]);

            // RemoveRange returns the IDs it removed.
            Assert.Equal(new[] { added.ID }, list.Items.RemoveRange(new[] { reread }));
            Assert.DoesNotContain(new SPSWeb(serviceInfo).Lists.Single(it => it.ID == list.ID).Items, it => it.ID == added.ID);

            // A batch whose second change fails (its item is gone) fails as a whole, not with the first change's id alone.
            var changes = new[]
            {
                new ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]> { mVal1 = SPSListUpdateType.New, mVal2 = new[] { Value("shortUrlName", "batch"), Value("urlToReplace", "http://127.0.0.1/c") } },
                new ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]> { mVal1 = SPSListUpdateType.Update, mVal2 = new[] { Value("ID", added.ID), Value("urlToReplace", "http://127.0.0.1/d") } },
            };
            // The item with added.ID was removed above, so the Update change fails after the New
            // change has already been made.
            Assert.ThrowsAny<System.Exception>(() => new RemoteCallerServerFunctions(serviceInfo).ItemsAddUpdateDelete(list.ID, changes));
            Assert.Contains("Changes done before the failure: ", HostFixture.EventLogText());
        }
    }
}
