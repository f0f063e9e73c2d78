/*
 * Runs at the start of each request and, when the path after the site collection URL looks like a
 * short link, finds that link in a list reached through the Central Administration service and
 * redirects to the target stored for it. Any request that fails a check passes through unchanged:
 * wrong path shape, prefix words, Central Administration access, licence, list, settings, domain
 * token or no matching entry. Only some of those failures are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using My;
using System.Security;
using Microsoft.SharePoint;

namespace JalroVan
{
    class JalroVanHttpModule : IHttpModule
    {
        #region methods

        /// <summary>
        /// The application handed to Init, kept so that Dispose can unhook the same BeginRequest
        /// handler.
        /// </summary>
        private HttpApplication mContext;

        /// <summary>
        /// Reads SPFarm.Local on each access rather than caching it.
        /// </summary>
        private static SPFarm mSPFarm
        {
            get { return SPFarm.Local; }
        }

        /// <summary>
        /// Exceptions are swallowed, so calling this when Init never ran (mContext still null) does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                mContext.BeginRequest -= Context_BeginRequest;
            }
            catch
            {}
        }

        public void Init(HttpApplication context)
        {
            try
            {
                mContext = context;
                mContext.BeginRequest += Context_BeginRequest;
            }
            catch
            {
            }
        }

        #endregion

        #region event handlers

        /// <summary>
        /// Every failure is caught here or inside the elevated delegate, so a broken lookup never
        /// stops the request from being served normally.
        /// </summary>
        protected void Context_BeginRequest(object sender, EventArgs e)
        {
            try
            {
                var app = (HttpApplication)sender;
                var requestUrlLower = app.Request.Url.AbsoluteUri.ToLower();
                // Web service and owssvr.dll calls are let through before any SharePoint object is
                // opened.
                if (requestUrlLower.EndsWith(".asmx") ||
                    requestUrlLower.Contains("owssvr.dll"))
                {
                    return;
                }
                // The delegate runs under the application pool identity, so the SPSite opened
                // inside it carries those rights rather than the caller's.
                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    SPSite spSite = null;
                    SPWeb spWebRoot = null;
                    try
                    {
                        spSite = new SPSite(app.Request.Url.AbsoluteUri);
                        spWebRoot = spSite.RootWeb;
                        // Lets writes through this web proceed during a GET request without form
                        // digest validation.
                        spWebRoot.AllowUnsafeUpdates = true;
                        var siteUrlLower = spSite.Url.ToLower();
                        var shortLinkNameInUrlLower = requestUrlLower.Split(new[] {siteUrlLower}, StringSplitOptions.None).Last();

                        var siteAndFullLinkName = shortLinkNameInUrlLower.Split(new[] { "/" }, StringSplitOptions.RemoveEmptyEntries);

                        // "/go/abc" splits into ["go", "abc"] and "/abc" into ["abc"]; any other
                        // segment count is not a short link.
                        if (siteAndFullLinkName.Length != 1 && siteAndFullLinkName.Length != 2)
                        {
                            return;
                        }

                        var webNameFromUrlFull = siteAndFullLinkName.Length == 2
                            ? siteAndFullLinkName[0]
                            : "";
                        var shortLinkNameLower = siteAndFullLinkName.Length == 2
                            ? siteAndFullLinkName[1]
                            : siteAndFullLinkName[0];

                        // The prefix words are checked against the first segment: the web name
                        // when there are two, the link name when there is one.
                        if (!Shared.CheckUrlPrefixWords(siteAndFullLinkName.Length == 2
                            ? webNameFromUrlFull
                            : shortLinkNameLower))
                        {
                            return;
                        }

                        var serviceInfoCentralAdministration = Shared.GetServiceInfoCentralAdministration();

                        Exception accessException = null;
                        // When the service info is null the condition short-circuits, so no remote
                        // CheckAccess call is made and accessException stays null for the log.
                        if (serviceInfoCentralAdministration == null ||
                            Shared.GetWebServiceInstance<RefRemoteCaller.RemoteCaller>(
                                    new SPSServiceInfo(
                                        serviceInfoCentralAdministration,
                                        WebServiceReference.RemoteCaller,
                                        false),
                                    it => it.CheckAccess(), out accessException) ==
                                null)
                        {
                            Shared.LogOSWriteError(
                                "Can't access to Central Administration site. Check application pool security settings and alternate access mapping for Central Administration site.",
                                accessException);
                            return;
                        }

                        // checking license
                        var installedTime = Shared.SettingInstalledTimeGet(serviceInfoCentralAdministration);
                        var licenses = Shared.SettingLicensesGet(serviceInfoCentralAdministration);
                        // Unlocked when the count of distinct full keys reaches the number of
                        // servers the solution is deployed to, or trial days remain; e.g. two
                        // trial keys give 60 days, so an install 45 days ago leaves 15.
                        var unlocked = Licensing.LicensingApplicationUnlocked(mSPFarm, installedTime, licenses);

                        // getting list
                        var spsWeb = new SPSWeb(serviceInfoCentralAdministration);
                        // SingleOrDefault throws if two lists share the name; that exception is
                        // caught and logged below.
                        var spsList = spsWeb.Lists.SingleOrDefault(it => it.Name == "HarePoint Short URL Replaced Urls");

                        if (!unlocked)
                        {
                            Shared.LogOSWriteError("License not installed.", spWebRoot, null);
                            return;
                        }
                        if (spsList == null)
                        {
                            Shared.LogOSWriteError("List \"HarePoint Short URL Replaced Urls\" not found.", spWebRoot, null);
                            return;
                        }

                        // url replacement settings
                        SPWebApplication spWebApplication;
                        SPSite spSiteForShortUrl;
                        string domainToken;
                        // Of the three out values only domainToken is used by this handler.
                        var settingsAvailable = Shared.SettingsUrlReplacementGet(mSPFarm, serviceInfoCentralAdministration,
                            out spWebApplication, out spSiteForShortUrl, out domainToken);
                        if (!settingsAvailable)
                        {
                            Shared.LogOSWriteError("Can't get settings.", spWebRoot, null);
                            return;
                        }

                        var domainTokenStringLower = domainToken.ToLower();
                        // Both sides are lower-cased, so the first URL segment must match the
                        // configured token ignoring case.
                        if (domainTokenStringLower != webNameFromUrlFull)
                        {
                            return;
                        }

                        // Scans every item, comparing names in lower case; if several items share
                        // a short name, the first one enumerated wins.
                        var spListItem = spsList.Items
                            .Where(it => Shared.ToString(it["shortUrlName"]).ToLower() == shortLinkNameLower)
                            .Select(it => new { spListItemUrlToReplace = Shared.ToString(it["urlToReplace"]), spsListItem = it })
                            .FirstOrDefault();

                        if (spListItem == null)
                        {
                            return;
                        }
                        var urlToReplaceTo = spListItem.spListItemUrlToReplace;
                        var spsListItem = spListItem.spsListItem;

                        // Click counting defaults to on when the property's parse yields null.
                        var considerTheClicks = Shared.TryParse<bool>(Shared.ListPropertiesGetProperty(serviceInfoCentralAdministration, "considerTheClicks")) ?? true;

                        if (considerTheClicks)
                        {
                            // A missing or non-numeric count is treated as 0, so the first click
                            // stores 1.
                            spsListItem["clicksCount"] =
                                (Shared.TryParse<int>(Shared.ToString(spListItem.spsListItem["clicksCount"])) ?? 0) + 1;
                        }

                        // Redirect with one argument ends the response by aborting the thread; the
                        // ThreadAbortException handlers swallow it so it is not logged as an
                        // error.
                        app.Response.Redirect(urlToReplaceTo);
                    }
                    catch (ThreadAbortException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Any other failure inside the elevated block is logged here and the
                        // request continues unredirected.
                        Shared.LogOSWriteError("http module. begin request", ex);
                    }
                    finally
                    {
                        // The site and root web are released on every way out, the redirect's
                        // thread abort included.
                        Shared.DisposeSiteAndWebs(spSite, spWebRoot);
                    }

                });
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                // ThreadAbortException is raised again at the end of every catch block that
                // handles it, which is why this outer level also has to absorb it.
                Shared.LogOSWriteError("http module. begin request", ex);
            }
        }

        #endregion
    }
}
