/*
 * Sets up and tears down the per-web parts of the feature. On activation it reads the version
 * stored in the web's properties to decide whether two lists are kept or rebuilt. It then renames
 * a column, records the first install time and the current version, and adds two custom menu
 * actions. On deactivation it deletes the lists only if InstallerIsFullRemove accepts the web's
 * property bag, and it removes the menu actions either way. Each step has its own try/catch, so a
 * failure is logged and later steps still run.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using My;

namespace JalroVan.Features.InstallerWeb
{
    /// <summary>
    /// Feature Install Receiver.
    /// </summary>
    [Guid("346b5495-70c7-4c93-8358-93c0ced8ffca")]
    public class InstallerWebEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// FeatureInstalled
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        } // FeatureInstalled

        /// <summary>
        /// FeatureActivated
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            FeatureActivateDeactivate(properties, true);
        }

        /// <summary>
        /// FeatureDeactivating
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            FeatureActivateDeactivate(properties, false);
        }

        /// <summary>
        /// FeatureUninstalling
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        } // FeatureUninstalling

        private static void FeatureActivateDeactivate(SPFeatureReceiverProperties properties, bool isActivate)
        {
            // OS event log source Install
            Shared.LogOSRegisterSource();

            // The parent is cast to SPWeb, so the feature must be web-scoped. Both spWeb and
            // spSite are reassigned later by GetSiteAndWeb.
            var spWeb = (SPWeb)properties.Feature.Parent;
            var spSite = spWeb.Site;
            // Lets this web object write without the usual security validation during activation.
            // The flag is set again in MenuInstallUninstall because spWeb may by then be a
            // different object.
            spWeb.AllowUnsafeUpdates = true;

            Shared.LogOSWriteInformation((isActivate ? "Activating" : "Deactivating") + " site level feature.", spWeb);

            // Each group holds a list class type, the list title, its template name and the
            // feature GUID. The titles (mVal2) are also what deletion matches on, so changing a
            // title here changes which list is removed.
            ValuesGroup<Type, string, string, Guid>[] listTypeTitleTemplateNameFeatureGuids = 
            {
                new ValuesGroup<Type, string, string, Guid>
                {
                    mVal1 = typeof(Consts.ListProperties),
                    mVal2 = "HarePoint Short URL Properties",
                    mVal3 = Consts.ListProperties.mTemplateName,
                    mVal4 = Consts.mFeatureWebGuid
                },
                new ValuesGroup<Type, string, string, Guid>
                {
                    mVal1 = typeof(Consts.ListReplacedUrls),
                    mVal2 = "HarePoint Short URL Replaced Urls",
                    mVal3 = Consts.ListReplacedUrls.mTemplateName,
                    mVal4 = Consts.mFeatureWebGuid
                }
            };

            try
            {
                if (isActivate)
                {
                    try
                    {
                        Shared.TryParseClass<Version>(Shared.ListPropertiesGetProperty(spWeb, "activatedApplicationVersion"));
                    }
                    catch (Exception ex)
                    {
                        Shared.LogOSWriteError("Can't get property \"versionInstalled\" in sites: " + Shared.ArrayToString(new string[] { spWeb.Url }, ", ") + ".", ex);
                    }

                    // (Re)Create lists
                    try
                    {
                        var versionInstalled = Shared.ListPropertiesGetProperty(spWeb, "activatedApplicationVersion");
                        var version = Shared.TryParseClass<Version>(versionInstalled);
                        // Lists are kept only if a stored version parses and is at least
                        // mListCompatibleVersion. For example, a stored "1.5" against a compatible
                        // "1.2" keeps them, while a null result from TryParseClass sets keepList
                        // to false and the lists are rebuilt.
                        bool keepList = version != null && version >= Consts.mListCompatibleVersion;

                        // Reloads the site and web by ID into the same locals before recreation,
                        // and again after it. The steps that follow therefore work on objects
                        // obtained after the lists changed.
                        Shared.GetSiteAndWeb(spSite.ID, spWeb.ID, out spSite, out spWeb);

                        Shared.ListsRecreate(spWeb, listTypeTitleTemplateNameFeatureGuids, keepList);
                        Shared.GetSiteAndWeb(spSite.ID, spWeb.ID, out spSite, out spWeb);
                    }
                    catch (Exception ex)
                    {
                        Shared.LogOSWriteError("Can't recreate lists in sites: " + Shared.ArrayToString(new string[] { spWeb.Url }, ", ") + ".", spWeb, ex);
                    }

                    // change column "Title" in list
                    try
                    {
                        Shared.ListFieldTitleNameChange(spSite.ID, spWeb.ID, "HarePoint Short URL Replaced Urls", "Short Url Name");
                    }
                    catch (Exception ex)
                    {
                        Shared.LogOSWriteError("Can't change field in list \"HarePoint Short URL Replaced Urls\".", spWeb, ex);
                    }

                    try
                    {
                        // The install time is written only when none is recorded yet, so
                        // reactivating the feature keeps the first value.
                        if (!(Shared.SettingInstalledTimeGet(spWeb).HasValue))
                        {
                            // First install
                            Shared.SettingInstalledTimeSet(spWeb, DateTime.Now);
                        }

                        // Stored after the list steps so the next activation compares against it
                        // in the keepList check. It is written even if those steps failed, since
                        // each try block stands alone.
                        Shared.ListPropertiesSetProperty(spWeb, "activatedApplicationVersion", Consts.ApplicationVersion.ToString());
                    }
                    catch (Exception ex)
                    {
                        Shared.LogOSWriteError("Can't set property \"versionInstalled\" in sites: " + Shared.ArrayToString(new string[] { spWeb.Url }, ", ") + ".", spWeb, ex);
                    }
                }
                else if (Shared.InstallerIsFullRemove(spWeb.Properties))
                {
                    // Remove lists

                    // Delete List
                    try
                    {
                        // Runs only on deactivation with the full-remove flag set. Lists are
                        // matched by the titles from the array above; a plain deactivation leaves
                        // them and their data in place.
                        Shared.ListsDelete(spWeb, listTypeTitleTemplateNameFeatureGuids.Select(it => it.mVal2).ToArray());
                    }
                    catch (Exception ex)
                    {
                        Shared.LogOSWriteError("Can't delete lists in sites: " + Shared.ArrayToString(new string[] { spWeb.Url }, ", ") + ".", spWeb, ex);
                    }
                }

                // Runs on both activation and deactivation, and regardless of the full-remove
                // check, so the menu actions are added or removed every time.
                try
                {
                    // Install or uninstall menu buttons for items in lists
                    MenuInstallUninstall(spWeb, isActivate);
                }
                catch (Exception ex)
                {
                    Shared.LogOSWriteError("Can't " + (isActivate ? "add" : "remove") + " menu items in site collections: " + Shared.ArrayToString(new string[] { spSite.Url }, ", ") + ".", spWeb, ex);
                }
            }
            catch (Exception ex)
            {
                // Catches anything the step handlers let through, such as an exception raised
                // while building their own log messages.
                Shared.LogOSWriteError("Can't " + (isActivate ? "activate" : "deactivate") + " site level feature.", spWeb, ex);
            }
        } // FeatureActivatedDeactivating

        /// <summary>
        /// Set toolbar menu items
        /// </summary>
        private static void MenuInstallUninstall(SPWeb spWeb, bool install)
        {
            // Both actions register on content type "0x", the root content type id, so they appear
            // for every item. One goes into the Site Actions menu and one into each item's Edit
            // Control Block, which also adds list and item tokens to the query.
            spWeb.AllowUnsafeUpdates = true;

            // Setup all unter the web buttons
            Shared.MenuItemInstallUninstall(spWeb, new SPUserCustomActionParam[]
            {
                new SPUserCustomActionParam
                {
                    // Setup "Create a Short Link" (add from the upper toolbar)
                    Name = "JalroVanSiteMenu",
                    Location = "Microsoft.SharePoint.StandardMenu",
                    Group = "SiteActions",
                    RegistrationType = SPUserCustomActionRegistrationType.ContentType,
                    RegistrationId = "0x",
                    Title = "Create a short link",
                    Description = "Create a user friendly link to this page.",
                    Sequence = 10000,
                    ImageUrl = "~site/_layouts/images/JalroVan/menu.png",
                    Url = GetScriptShowDialog("HPSUCustomAction=" + true.ToString())
                },
                new SPUserCustomActionParam
                {
                    // Setup "Create a Short Link" (add to the icons in list)
                    Name = "JalroVanListMenu",
                    Location = "EditControlBlock",
                    RegistrationType = SPUserCustomActionRegistrationType.ContentType,
                    RegistrationId = "0x",
                    Title = "Create a short link",
                    Sequence = 10000,
                    ImageUrl = "~site/_layouts/images/JalroVan/menu.png",
                    Url = GetScriptShowDialog("HPSUCustomAction=" + true.ToString() + "&ListId={ListId}&ItemId={ItemId}")
                }
            }, install);
        } // MenuInstallUninstall

        /// <summary>
        /// Get JavaScript for menu
        /// </summary>
        private static string GetScriptShowDialog(string paramsString)
        {
            // SharePoint replaces the {SiteUrl}, {ListId} and {ItemId} tokens when it renders the
            // action URL. The call to ShowDialog comes before its definition in the string, but it
            // still works because JavaScript hoists function declarations. For the site menu,
            // paramsString is "HPSUCustomAction=True", since bool.ToString() yields "True".
            return "javascript:ShowDialog('{SiteUrl}/_layouts/JalroVan/PageNewEditUrlReplace.aspx?CustomListItemURL=NewItem.aspx&" + paramsString + "','');" +
                "function ShowDialog(parPage, parTitle){ var options = { url: parPage, title: parTitle, autoSize: true, allowMaximize: true, showClose: true }; SP.UI.ModalDialog.showModalDialog(options); }";
        }
    }
}
