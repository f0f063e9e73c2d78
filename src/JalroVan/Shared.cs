/*
 * Collects static helpers for a SharePoint farm solution. The core stores named settings (URL
 * replacement target, license keys, install time) as key/value items in a properties list, either
 * directly through an SPWeb or through a remote web-service wrapper, and reads them back by
 * splitting on the "<;>" text that GetDelimiter(1) produces. Other helpers find the web
 * applications, site collections and webs where the solution and its features are active. They
 * open and dispose SPSite and SPWeb objects, and add or remove lists, features, custom actions and
 * web.config entries. Page helpers handle list-form dialogs, ribbon postbacks, theme stylesheets
 * and web part visibility, while TryParse, AES string encryption, workflow-configuration parsing
 * and event-log writing serve the rest. The class has no fields; methods that open SPSite or SPWeb
 * objects leave disposal to the caller unless they wrap the object in a using block.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using JalroVan.RefRemoteCaller;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Workflow.ComponentModel;
using Microsoft.SharePoint.WebPartPages;
using System.Threading;
using System.Web.Services.Protocols;
using System.Web.UI.WebControls;
using System.Xml.XPath;
using Microsoft.SharePoint.UserCode;
using Microsoft.Win32;


    namespace JalroVan
    {
        /// <summary>
        /// Holds every helper as a static member; since nothing is kept between calls, any order
        /// rules come from the SharePoint objects each method opens or changes.
        /// </summary>
        public static class Shared
        {
            /// <summary>
            /// Stores the three values joined with GetDelimiter(1), so application id, site id and
            /// prefix "link" become "&lt;appId&gt;&lt;;&gt;&lt;siteId&gt;&lt;;&gt;link" in the
            /// "urlReplacement" item. SettingsUrlReplacementGetFromValue expects exactly this
            /// three-part shape; a prefix that itself contains "&lt;;&gt;" splits into more than
            /// three parts on reading, and the stored value is then ignored in favour of the
            /// default pair.
            /// </summary>
            public static void SettingsUrlReplacementSet(SPWeb spWeb, SPWebApplication spWebApplication, SPSite spSite, string urlPrefix)
            {
                ListPropertiesSetProperty(spWeb, "urlReplacement", spWebApplication.Id.ToString() + GetDelimiter(1) +
                    spSite.ID + GetDelimiter(1) + urlPrefix);
            }

            /// <summary>
            /// Reads the raw setting from the local properties list and resolves it into live
            /// objects; missing or malformed values fall back as described on
            /// SettingsUrlReplacementGetFromValue.
            /// </summary>
            public static bool SettingsUrlReplacementGet(SPFarm spFarm, SPWeb spWeb, out SPWebApplication spWebApplication, out SPSite spSite, out string urlPrefix)
            {
                return SettingsUrlReplacementGetFromValue(spFarm, ListPropertiesGetProperty(spWeb, "urlReplacement"), out spWebApplication, out spSite, out urlPrefix);
            }

            /// <summary>
            /// Resolves a stored "appId&lt;;&gt;siteId&lt;;&gt;prefix" value in two stages: it
            /// first picks a default pair, then, if the value has exactly three parts, overrides
            /// that default. Returns true when both a web application and a site were found.
            /// Returns false when the stored ids no longer match an eligible application or site;
            /// in that case the out values still hold the default pair, or null when no default
            /// exists.
            /// </summary>
            private static bool SettingsUrlReplacementGetFromValue(SPFarm spFarm, string urlReplacementValue, out SPWebApplication spWebApplication, out SPSite spSite, out string urlPrefix)
            {
                // The outs are cleared first so every return path leaves them assigned, even when
                // the farm has no eligible web application.
                spWebApplication = null;
                spSite = null;
                urlPrefix = null;

                // Only applications where the solution is deployed, the web-application feature is
                // active and at least one site collection carries the site feature are candidates,
                // both for the default and for the stored id.
                SPWebApplication[] spWebApplications = GetWebApplicationsForUrlReplacing(spFarm);

                // Picks the default pair: for each candidate application, its eligible site with
                // the shortest URL; then, across applications, the pair whose site URL is
                // shortest. Example: application A's sites have URLs of 20 and 35 characters and
                // application B's only site has 18, so B and its site win. On equal lengths
                // OrderBy keeps the earlier application.
                var defaultSetting = spWebApplications.Select(it =>
                        {
                            var spWebApplicationDef = it;
                            var spSitesWebApplication = GetSitesOfWebApplicationsForUrlReplacing(new SPWebApplication[] { it });

                            return new
                            {
                                spWebApplicationDef = spWebApplicationDef,
                                spSiteDef = spSitesWebApplication.OrderBy(it2 => it2.Url.Length).FirstOrDefault(),
                            };
                        }
                    ).Where(e => e.spSiteDef != null).OrderBy(e => e.spSiteDef.Url.Length).Select(e => new
                    {
                        spWebApplicationDef = e.spWebApplicationDef,
                        spSiteDef = e.spSiteDef,
                    }).FirstOrDefault();

                if (defaultSetting != null)
                {
                    spWebApplication = defaultSetting.spWebApplicationDef;
                    spSite = defaultSetting.spSiteDef;
                    // The default pair always uses the prefix "link", so GetShortUrl builds site
                    // URL + "/link/" + name until a setting is stored.
                    urlPrefix = "link";
                }

                // ToString turns a null setting into "", which splits into a single empty part, so
                // an unset value skips the override and the default stands; values with two or
                // four parts are treated the same way.
                string[] urlReplacementParameters = ToString(urlReplacementValue).Split(new string[] { GetDelimiter(1) }, StringSplitOptions.None);

                if (urlReplacementParameters.Length == 3)
                {
                    // An unparsable id gives null, and comparing a Guid with null is false for
                    // every application, so the lookup finds nothing and the method returns false.
                    Guid? tryParseWebApplicationGuid = TryParse<Guid>(urlReplacementParameters[0]);

                    SPWebApplication spWebApplicationCurrent = spWebApplications.Where(it => it.Id == tryParseWebApplicationGuid).FirstOrDefault();

                    if (spWebApplicationCurrent == null)
                    {
                        return false;
                    }

                    Guid? tryParseSiteGuid = TryParse<Guid>(urlReplacementParameters[1]);

                    // The stored site must belong to the stored application and still carry the
                    // site feature; a site whose feature was deactivated makes the whole setting
                    // resolve to false.
                    SPSite spSiteCurrent = GetSitesOfWebApplicationsForUrlReplacing(new SPWebApplication[] { spWebApplicationCurrent }).Where(it => it.ID == tryParseSiteGuid).FirstOrDefault();

                    if (spSiteCurrent == null)
                    {
                        return false;
                    }

                    // Only now, with both ids resolved, does the stored value replace the default
                    // pair together with its prefix.
                    spWebApplication = spWebApplicationCurrent;
                    spSite = spSiteCurrent;
                    urlPrefix = urlReplacementParameters[2];
                }

                return spWebApplication != null && spSite != null;
            }

            /// <summary>
            /// Joins license keys with GetDelimiter(1). An empty array is stored as null because
            /// ArrayToString returns FirstOrDefault for arrays of length 0 or 1, and a single key
            /// is stored unchanged.
            /// </summary>
            public static void SettingLicensesSet(SPWeb spWeb, string[] keys)
            {
                ListPropertiesSetProperty(spWeb, "licenses", ArrayToString(keys, GetDelimiter(1)));
            }

            public static string[] SettingLicensesGet(SPWeb spWeb)
            {
                // RemoveEmptyEntries makes an unset or empty value give an empty array rather than
                // one empty key; the ?? "" only matters if the getter ever returns null.
                string[] keys = (ListPropertiesGetProperty(spWeb, "licenses") ?? "")
                    .Split(new string[] { GetDelimiter(1) }, StringSplitOptions.RemoveEmptyEntries);

                return keys;
            }

            /// <summary>
            /// Stores DateTime.Ticks as a decimal string, or "" for null; the DateTimeKind of the
            /// value is not kept.
            /// </summary>
            public static void SettingInstalledTimeSet(SPWeb spWeb, DateTime? dateTime)
            {
                ListPropertiesSetProperty(spWeb, "installedTime", (!dateTime.HasValue ? "" : dateTime.Value.Ticks.ToString()));
            }

            /// <summary>
            /// Parses the tick string back through TryParse&lt;long&gt;; an empty or non-numeric
            /// value gives null.
            /// </summary>
            public static DateTime? SettingInstalledTimeGet(SPWeb spWeb)
            {
                string installedTimeString = ListPropertiesGetProperty(spWeb, "installedTime");

                long? installedTimeLong = TryParse<long>(installedTimeString);

                if (installedTimeLong.HasValue)
                {
                    // The rebuilt DateTime always has Kind Unspecified, whatever kind the stored
                    // value had.
                    return new DateTime(installedTimeLong.Value);
                }

                return null;
            }

            /// <summary>
            /// Remote counterpart of the SPWeb-based property lookup. It first builds a
            /// RemoteCaller proxy and runs CheckAccess on it; if building the proxy or the check
            /// throws, GetWebServiceInstance yields null and no property is read. It then finds the
            /// properties list by Name among the remote web's lists and the first item whose "key"
            /// matches. When isAddIfNoExists is set and nothing matches, an item with that key and
            /// an empty "value" is added.
            /// </summary>
            private static RemoteCallerWrapper.SPSListItem ListPropertiesGetPropertyItem(RemoteCallerWrapper.SPSServiceInfo spsServiceInfo, string propertyName, bool isAddIfNoExists)
            {
                RemoteCaller remoteCaller = GetWebServiceInstance<RemoteCaller>(new RemoteCallerWrapper.SPSServiceInfo(spsServiceInfo, WebServiceReference.RemoteCaller, false), it =>
                {
                    // The proxy serves only as an access probe; whatever CheckAccess returns is
                    // ignored, and the list reads below go through SPSWeb built from the original
                    // service info.
                    it.CheckAccess();
                });

                if (remoteCaller == null)
                {
                    return null;
                }

                RemoteCallerWrapper.SPSWeb spsWeb = new RemoteCallerWrapper.SPSWeb(spsServiceInfo);

                // Returns null when the remote web has no list of that Name, so setters report
                // false and getters report null.
                RemoteCallerWrapper.SPSList listJalroVanProperties = spsWeb.Lists.Where(it => it.Name == "HarePoint Short URL Properties").FirstOrDefault();

                if (listJalroVanProperties == null)
                {
                    return null;
                }

                // ToString maps a missing "key" value to "", and with duplicate keys the first
                // item in the list's order wins.
                RemoteCallerWrapper.SPSListItem spsListItemProperty = listJalroVanProperties.Items.Where(it => ToString(it["key"]) == propertyName).FirstOrDefault();

                if (spsListItemProperty == null)
                {
                    if (isAddIfNoExists)
                    {
                        // AddRange takes one array of name/value groups per new item; here it
                        // creates a single item with "key" and an empty "value", and
                        // FirstOrDefault picks that created item.
                        spsListItemProperty = listJalroVanProperties.Items.AddRange(new ValuesGroup<string, object>[][] { new ValuesGroup<string, object>[] { new ValuesGroup<string, object>() { mVal1 = "key", mVal2 = propertyName}, new ValuesGroup<string, object>() { mVal1 = "value", mVal2 = ""}}}).FirstOrDefault();
                    }
                }

                return spsListItemProperty;
            }

            /// <summary>
            /// Ensures the item exists, creating it when missing, and assigns "value" on the
            /// wrapper item; returns false only when the access check fails or the properties list
            /// is absent.
            /// </summary>
            public static bool ListPropertiesSetProperty(RemoteCallerWrapper.SPSServiceInfo spsServiceInfo, string propertyName, string propertyValue)
            {
                RemoteCallerWrapper.SPSListItem spsListItemProperty = ListPropertiesGetPropertyItem(spsServiceInfo, propertyName, true);

                if (spsListItemProperty == null)
                {
                    return false;
                }

                spsListItemProperty["value"] = propertyValue;

                return true;
            }

            /// <summary>
            /// Unlike the SPWeb overload, this one returns null when the item is missing, which is
            /// why the client getters below apply ?? "".
            /// </summary>
            public static string ListPropertiesGetProperty(RemoteCallerWrapper.SPSServiceInfo spsServiceInfo, string propertyName)
            {
                RemoteCallerWrapper.SPSListItem spsListItemProperty = ListPropertiesGetPropertyItem(spsServiceInfo, propertyName, false);

                if (spsListItemProperty != null)
                {
                    return ToString(spsListItemProperty["value"]);
                }

                return null;
            }

            /// <summary>
            /// Joins domain, user name and password with GetDelimiter(1) and encrypts the joined
            /// text through ConvertToCryptedString, giving Base64 text;
            /// SettingServersCredentialsConvertFromCryptedString reverses both steps.
            /// </summary>
            public static string SettingServersCredentialsConvertToCryptedString(string domain, string userName, string password)
            {
                string decryptedString = ArrayToString(new string[] { domain, userName, password }, GetDelimiter(1));

                string encryptedString = ConvertToCryptedString(decryptedString);

                return encryptedString;
            }

            /// <summary>
            /// Returns false and leaves all three outs as "" when the input is null or the
            /// decrypted text does not split into exactly three parts. A part that contained
            /// "&lt;;&gt;" when stored produces more than three parts and so false. An empty input
            /// decodes to no bytes, DecryptSimmetric returns "", and that splits into one part,
            /// also false. Invalid Base64 or ciphertext throws from the conversion instead of
            /// returning false.
            /// </summary>
            public static bool SettingServersCredentialsConvertFromCryptedString(string cryptedString, out string domain, out string userName, out string password)
            {
                // The chained assignment sets all three outs before any early return, so callers
                // never see them unassigned.
                domain = userName = password = "";

                if (cryptedString == null)
                {
                    return false;
                }

                string[] decryptedStringParts = ConvertFromCryptedString(cryptedString).Split(new string[] { GetDelimiter(1) }, StringSplitOptions.None);

                if (decryptedStringParts.Length != 3) return false;

                domain = decryptedStringParts[0];
                userName = decryptedStringParts[1];
                password = decryptedStringParts[2];

                return true;
            }

            #region Client Methods
            /// <summary>
            /// Same as the SPWeb overload but reads through the remote wrapper; ?? "" covers the
            /// null the remote getter returns for a missing item.
            /// </summary>
            public static string[] SettingLicensesGet(RemoteCallerWrapper.SPSServiceInfo spsServiceInfo)
            {
                string[] keys = (ListPropertiesGetProperty(spsServiceInfo, "licenses") ?? "")
                    .Split(new string[] { GetDelimiter(1) }, StringSplitOptions.RemoveEmptyEntries);

                return keys;
            }

            /// <summary>
            /// Remote twin of SettingInstalledTimeGet with the same tick-string format, giving null
            /// on an empty or unparsable value.
            /// </summary>
            public static DateTime? SettingInstalledTimeGet(RemoteCallerWrapper.SPSServiceInfo spsServiceInfo)
            {
                string installedTimeString = ListPropertiesGetProperty(spsServiceInfo, "installedTime");

                long? installedTimeLong = TryParse<long>(installedTimeString);

                if (installedTimeLong.HasValue)
                {
                    return new DateTime(installedTimeLong.Value);
                }

                return null;
            }

            /// <summary>
            /// Reads the stored value through the remote wrapper, but resolves it against the farm
            /// objects and eligibility rules of the spFarm passed in.
            /// </summary>
            public static bool SettingsUrlReplacementGet(SPFarm spFarm, RemoteCallerWrapper.SPSServiceInfo spsServiceInfo, out SPWebApplication spWebApplication, out SPSite spSite, out string urlPrefix)
            {
                return SettingsUrlReplacementGetFromValue(spFarm, ListPropertiesGetProperty(spsServiceInfo, "urlReplacement"), out spWebApplication, out spSite, out urlPrefix);
            }
            #endregion

            #region Element Methods
            /// <summary>
            /// True only when every character passes Char.IsLetterOrDigit, which accepts letters of
            /// any script, not only ASCII. "ab12" passes, "ab-12" fails, and an empty string passes
            /// because 0 equals 0.
            /// </summary>
            public static bool CheckUrlPrefixCharacters(string value)
            {
                return value.Length == value.Where(it => Char.IsLetterOrDigit(it)).Count();
            }

            /// <summary>
            /// Lower-cases the value with the current culture before the lookup, so an entry of
            /// Consts.mShortUrlPrefixWrongWords matches inputs in any case only where the entry
            /// itself is written in lower case.
            /// </summary>
            public static bool CheckUrlPrefixWords(string value)
            {
                return !Consts.mShortUrlPrefixWrongWords.Contains(value.ToLower());
            }

            public static string GetShortUrl(SPSite spSiteForShortUrl, string urlPrefix, string shortUrlName)
            {
                if (!string.IsNullOrEmpty(urlPrefix))
                    return GetSiteAbsoluteUrl(spSiteForShortUrl) + "/" + urlPrefix + "/" + shortUrlName;

                return GetSiteAbsoluteUrl(spSiteForShortUrl) + "/" + shortUrlName;
            }

            public static string ConvertToBase64String(string text)
            {
                if (!string.IsNullOrEmpty(text))
                {
                    // Encodes the UTF-16 little-endian bytes, two per character, so "A" becomes
                    // the bytes 41 00 and the text "QQA="; ConvertFromBase64String must use the
                    // same encoding to get the text back.
                    return Convert.ToBase64String(Encoding.Unicode.GetBytes(text), Base64FormattingOptions.None);
                }

                return text;
            }

            /// <summary>
            /// Inverse of ConvertToBase64String; null and "" pass through unchanged, and text that
            /// is not valid Base64 throws FormatException.
            /// </summary>
            public static string ConvertFromBase64String(string cryptedText)
            {
                if (!string.IsNullOrEmpty(cryptedText))
                {
                    return Encoding.Unicode.GetString(Convert.FromBase64String(cryptedText));
                }

                return cryptedText;
            }

            /// <summary>
            /// Encrypts with AES using the key and IV held in Consts and Base64-encodes the bytes;
            /// null or "" give "" because EncryptSimmetric returns no bytes for them.
            /// </summary>
            public static string ConvertToCryptedString(string text)
            {
                return Convert.ToBase64String(EncryptSimmetric(new AesManaged() { Key = Consts.mKey, IV = Consts.mVector }, text));
            }

            /// <summary>
            /// Reverses ConvertToCryptedString with the same key and IV; "" decodes to no bytes and
            /// comes back as "".
            /// </summary>
            public static string ConvertFromCryptedString(string cryptedText)
            {
                return DecryptSimmetric(new AesManaged() { Key = Consts.mKey, IV = Consts.mVector }, Convert.FromBase64String(cryptedText));
            }

            /// <summary>
            /// Filters the applications where the solution is deployed to those with the feature
            /// Consts.mFeatureWebApplicationGuid activated and at least one site collection
            /// qualifying under GetSitesOfWebApplicationsForUrlReplacing. That check opens every
            /// site collection of each application, so the call costs one SPSite per site.
            /// </summary>
            public static SPWebApplication[] GetWebApplicationsForUrlReplacing(SPFarm spFarm)
            {
                SPWebApplication[] spWebApplications = GetWebApplicationsWhereDeployedSolution(spFarm).
                    Where(spWebApplication => spWebApplication.Features.Cast<SPFeature>().Select(it => it.DefinitionId).Contains(Consts.mFeatureWebApplicationGuid) &&
                        GetSitesOfWebApplicationsForUrlReplacing(new SPWebApplication[] { spWebApplication }).Length > 0).ToArray();

                return spWebApplications;
            }

            /// <summary>
            /// Opens each site collection of the given applications through
            /// GetSitesOfWebApplications and keeps those with Consts.mFeatureSiteGuid active. For
            /// each kept one it disposes the tested object and returns a newly opened SPSite from
            /// GetSite, which the caller then owns.
            /// </summary>
            public static SPSite[] GetSitesOfWebApplicationsForUrlReplacing(SPWebApplication[] spWebApplications)
            {
                SPSite[] spSites = GetSitesOfWebApplications(spWebApplications).
                    Where(spSite => spSite.Features.Cast<SPFeature>().Select(it => it.DefinitionId).Contains(Consts.mFeatureSiteGuid)).
                    Select(spSite => { using (spSite) return GetSite(spSite.ID); }).ToArray();
                return spSites;
            }

            /// <summary>
            /// Pure filter over the given webs by activated feature Consts.mFeatureWebId; it opens
            /// and disposes nothing.
            /// </summary>
            public static SPWeb[] GetWebsForUrlReplacing(SPWeb[] spWebs)
            {
                SPWeb[] spWebsWithFeatures = spWebs.Where(spWeb => spWeb.Features.Cast<SPFeature>().Select(it => it.DefinitionId).Contains(Consts.mFeatureWebId)).ToArray();

                return spWebsWithFeatures;
            }

            /// <summary>
            /// Builds the remote service info for Central Administration's root web under elevated
            /// privileges. Returns null and writes an event-log error when opening the site or
            /// building the info fails. The inner catch covers failures inside the elevated
            /// delegate and the outer one failures of the elevation call itself, both with the same
            /// message.
            /// </summary>
            public static RemoteCallerWrapper.SPSServiceInfo GetServiceInfoCentralAdministration()
            {
                RemoteCallerWrapper.SPSServiceInfo ret = null;

                try
                {
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        try
                        {
                            // The site is disposed at the end of the using; only its URL and ids
                            // survive in ret, so no SharePoint object escapes the elevated block.
                            using (SPSite spSiteCentralAdministration = GetSiteCentralAdministration())
                            {
                                SPWeb spWebCentralAdministration = spSiteCentralAdministration.RootWeb;

                                ret = new RemoteCallerWrapper.SPSServiceInfo(GetWebAbsoluteUrl(spWebCentralAdministration), spSiteCentralAdministration.ID, spWebCentralAdministration.ID, WebServiceReference.RemoteCaller, false);
                            }
                        }
                        catch (Exception exception)
                        {
                            LogOSWriteError("Failed to get site Central Administration info.", exception);
                        }
                    });
                }
                catch (Exception exception)
                {
                    LogOSWriteError("Failed to get site Central Administration info.", exception);
                }

                return ret;
            }
            #endregion

            #region String Methods
            /// <summary>
            /// Format "B" wraps the GUID in braces and ToUpper turns its hexadecimal letters upper
            /// case, giving the bracketed form list views use.
            /// </summary>
            public static string GetListViewGuidWithBrackets(SPView spView)
            {
                return spView.ID.ToString("B").ToUpper();
            }

            /// <summary>
            /// Builds a delimiter of level semicolons wrapped in angle brackets: level 1 gives
            /// "&lt;;&gt;", level 3 "&lt;;;;&gt;", and zero or negative levels count as 1. Every
            /// stored setting and client event argument in this class uses level 1.
            /// </summary>
            public static string GetDelimiter(int level)
            {
                return "<" + new string(';', level <= 0 ? 1 : level) + ">";
            }

            /// <summary>
            /// Joins with the delimiter between elements: {"a","b","c"} with "&lt;;&gt;" gives
            /// "a&lt;;&gt;b&lt;;&gt;c". Arrays of length 0 or 1 skip the join, so an empty array
            /// gives null and a single element comes back as it is; callers that concatenate the
            /// result treat that null as empty text.
            /// </summary>
            public static string ArrayToString(string[] array, string delimiter)
            {
                if (array.Length <= 1) return array.FirstOrDefault();

                return array.Aggregate((it1, it2) => { return it1 + delimiter + it2; });
            }

            /// <summary>
            /// Null-tolerant ToString: null, including a Nullable with no value, becomes "", and
            /// anything else uses its own ToString.
            /// </summary>
            public static string ToString<T>(T obj)
            {
                return ToString(obj, (it) => { return it.ToString(); });
            }

            /// <summary>
            /// The callback runs only for non-null input, so it never has to check for null itself.
            /// </summary>
            public static string ToString<T>(T obj, Func<T, string> funcToString)
            {
                if (obj != null)
                {
                    return funcToString(obj);
                }

                return "";
            }
            #endregion

            public static SPSolution GetThisSolution(SPFarm spFarm)
            {
                // Finds the farm solution by file name, comparing lower-cased names so the match
                // ignores case; null when no solution of that name is in the farm.
                return spFarm.Solutions.Cast<SPSolution>().Where(it => it.Name.ToLower() == "JalroVan.wsp".ToLower()).FirstOrDefault();
            }

            #region SharePoint Object Methods
            public static SPWebApplication[] GetWebApplicationsOnFarm(SPFarm spFarm)
            {
                return GetWebApplicationsOnFarm(spFarm, null);
            }

            public static SPWebApplication[] GetWebApplicationsOnFarm(SPFarm spFarm, Func<SPWebApplication, bool> selector)
            {
                // Collects the web applications of every SPWebService among the farm's services
                // and filters them with the selector; a null selector keeps all.
                return spFarm.Services.OfType<SPWebService>().Select(it => it.WebApplications).SelectMany(it => it).Where(it => selector == null || selector(it)).ToArray();
            }

            /// <summary>
            /// For each site collection, first removes any activation of the feature with force,
            /// then activates it again when install is true, so install false just deactivates.
            /// Activation failures are logged with an empty message and the loop moves on, so one
            /// site's failure does not stop the others.
            /// </summary>
            public static void FeautureSiteActivateOrDeactivate(SPSite[] spSites, Guid featureGuid, bool install)
            {
                Array.ForEach(spSites, spSite =>
                    {
                        SPFeature[] featuresUninstall = spSite.Features.Cast<SPFeature>().Where(it => it.DefinitionId == featureGuid || it.DefinitionId == featureGuid).ToArray();

                        // Removal happens before activation because adding an already active
                        // feature throws, so the remove-then-add order makes repeated installs
                        // work.
                        Array.ForEach(featuresUninstall, spFeature => { spSite.Features.Remove(spFeature.DefinitionId, true); });

                        if (install)
                        {
                            try
                            {
                                spSite.Features.Add(featureGuid);
                            }
                            catch (Exception exception)
                            {
                                LogOSWriteError("", exception);
                            }
                        }
                    });
            }

            /// <summary>
            /// Web-level version of the same remove-then-add cycle; AllowUnsafeUpdates is turned on
            /// for each web before its features change, and activation failures are ignored without
            /// logging.
            /// </summary>
            public static void FeautureWebActivateOrDeactivate(SPWeb[] spWebs, Guid featureGuid, bool install)
            {
                Array.ForEach(spWebs, spWeb =>
                {
                    spWeb.AllowUnsafeUpdates = true;

                    SPFeature[] featuresUninstall = spWeb.Features.Cast<SPFeature>().Where(it => it.DefinitionId == featureGuid || it.DefinitionId == featureGuid).ToArray();

                    Array.ForEach(featuresUninstall, spFeature => { spWeb.Features.Remove(spFeature.DefinitionId, true); });

                    if (install)
                    {
                        try
                        {
                            spWeb.Features.Add(featureGuid);
                        }
                        catch
                        {
                        }
                    }
                });
            }

            /// <summary>
            /// Adds the theme's layouts stylesheet links to the page header and clears the CSS
            /// class of the web part's wrapper element on the client. With a theme applied, it
            /// links every file starting with "layouts" and ending with ".css" in the theme-folder
            /// subfolder that holds the theme file; without one, it links the locale's themable
            /// layouts.css. Any exception is swallowed, so the page renders without these additions
            /// instead of failing.
            /// </summary>
            public static void WebPartFixStyles(UserControl thisClass, SPSite spSite, SPWeb spWeb)
            {
                try
                {
                    var page = thisClass.Page;

                    string themeUrl = ThmxTheme.GetThemeUrlForWeb(spWeb);
                    // An empty theme URL means no theme is applied, and the null result selects
                    // the locale stylesheet branch below.
                    var thmxThemeCurrent = string.IsNullOrEmpty(themeUrl) ? null : ThmxTheme.Open(spSite, themeUrl);

                    SPFile[] spFileCssLayoutsList;
                    
                    if (thmxThemeCurrent != null)
                    {
                        string[] cssFolders = new[] { @"_catalogs\theme\Themed", @"_themes" };

                        // Missing folders are skipped; a subfolder qualifies only when it holds a
                        // file whose Url equals the theme file's Url, and names are lower-cased
                        // before matching so "Layouts.CSS" also qualifies.
                        spFileCssLayoutsList = cssFolders.Select(path => new { path = path, tryFolder = spWeb.GetFolder(path) }).Where(e => e.tryFolder.Exists)
                        .Select(e => e.tryFolder.SubFolders.Cast<SPFolder>()).SelectMany(it2 => it2).Select(spFolder => new { spFolder = spFolder, files = spFolder.Files.Cast<SPFile>() }).Where(e => e.files.Where(it => it.Url == thmxThemeCurrent.File.Url).Count() > 0)
                        .Select(e => e.files.Where(spFile => spFile.Name.ToLower().StartsWith("layouts") && spFile.Name.ToLower().EndsWith(".css"))).SelectMany(it => it).ToArray();
                    }
                    else
                    {
                        // LocaleId is numeric, so a web with locale 1033 gets
                        // "_layouts/1033/styles/Themable/layouts.css".
                        spFileCssLayoutsList = new[] { spWeb.GetFile("_layouts/" + spWeb.RegionalSettings.LocaleId + "/styles/Themable/layouts.css") };
                    }
                    // Each link gets rel and type attributes so the browser loads it as a
                    // stylesheet; this needs a server-side head, otherwise Page.Header is null and
                    // the outer catch swallows the exception.
                    Array.ForEach(spFileCssLayoutsList, spFileCssLayout =>
                    {
                        HtmlLink spFileCssLayoutLink = new HtmlLink() { Href = spFileCssLayout.ServerRelativeUrl };
                        spFileCssLayoutLink.Attributes.Add("rel", "stylesheet");
                        spFileCssLayoutLink.Attributes.Add("type", "text/css");
                        page.Header.Controls.Add(spFileCssLayoutLink);
                    });

                    var webPart = thisClass.Parent as WebPart;
                    if (webPart != null)
                    {
                        // Only when the control sits directly inside a WebPart is a startup script
                        // emitted that empties className of the element with id "WebPart" +
                        // Qualifier.
                        JavaScriptBuilder.SetStartupScript(thisClass, page, @"(document.getElementById(""WebPart" + webPart.Qualifier + @""")).className = """";");
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Hides every web part on the page except the one that directly contains thisControl,
            /// and returns quietly when the parent is not a WebPart. The web part's own parent is
            /// cast to SPWebPartManager, so a different parent type throws InvalidCastException.
            /// </summary>
            public static void WebPartHideOther(Control thisControl)
            {
                var thisWebPart = thisControl.Parent as WebPart;
                if (thisWebPart == null) return;

                SPWebPartManager spWebPartManager = (SPWebPartManager)thisWebPart.Parent;

                System.Web.UI.WebControls.WebParts.WebPart[] webParts = spWebPartManager.WebParts.Cast<System.Web.UI.WebControls.WebParts.WebPart>().ToArray();

                Array.ForEach(webParts, webPart =>
                {
                    // The comparison through object is by reference, so only the exact containing
                    // instance stays visible, whatever equality the web part types define.
                    webPart.Hidden = ((object)webPart != (object)thisWebPart);
                });
            }

            #region List Form Methods
            /// <summary>
            /// Shows the container only for display and edit dialogs and, for those, hands the
            /// Created/Author and Modified/Editor values to the callbacks. The assignment inside
            /// the if both sets Visible and decides whether the rest runs, so new-item forms hide
            /// the block and get no callbacks.
            /// </summary>
            public static void ListItemFormSetCreatedModifiedUserInfo(Control controlForSetVisibility, RemoteCallerWrapper.SPSListItem spsListItem, ListDialogType listDialogType,
                Action<string> funcSetCreatedDate, Action<UserField> funcSetCreatedUser, Action<string> funcSetModifiedDate, Action<UserField> funcSetModifiedUser)
            {
                if (controlForSetVisibility.Visible =
                    listDialogType == ListDialogType.Disp || listDialogType == ListDialogType.Edit)
                {
                    // Each anonymous entry pairs a date field with its user field and the
                    // callbacks that receive them, so both blocks share one code path.
                    Array.ForEach(new[] { 
                        new { funcSetDate = funcSetCreatedDate, spFieldName = "Created", funcSetUser = funcSetCreatedUser, userFieldFieldName = "Author" },
                        new { funcSetDate = funcSetModifiedDate, spFieldName = "Modified", funcSetUser = funcSetModifiedUser, userFieldFieldName = "Editor" },
                    }, pair =>
                    {
                        if (spsListItem[pair.spFieldName] != null)
                        {
                            // The date is cast to DateTime and formatted with the current
                            // culture's default pattern; a non-null value of another type throws
                            // InvalidCastException here.
                            pair.funcSetDate(((DateTime)spsListItem[pair.spFieldName]).ToString());
                        }

                        if (spsListItem[pair.userFieldFieldName] != null)
                        {
                            // The UserField is built in display mode and bound by list id, item id
                            // and field name, so it renders the user from the stored item rather
                            // than from the value tested here.
                            pair.funcSetUser(new UserField()
                                    {
                                        ControlMode = SPControlMode.Display,
                                        ListId = spsListItem.ParentList.ID,
                                        ItemId = spsListItem.ID,
                                        FieldName = pair.userFieldFieldName,
                                    });
                        }
                    });
                }
            }

            /// <summary>
            /// Asks JavaScriptBuilder for script wiring the ribbon's Publish command on list forms
            /// and registers it as a startup script; ListItemProcessRibbonEvents handles the
            /// postbacks it produces.
            /// </summary>
            public static void ListItemFormSetEventsForRibbon(object thisClass, Page page)
            {
                JavaScriptBuilder.SetStartupScript(thisClass, page, JavaScriptBuilder.CodeSetRibbonEvents(new string[] { "Ribbon.ListForm.Edit.Commit.Publish" }));
            }

            /// <summary>
            /// Handles ribbon postbacks in two rounds. Only a parsed event argument with parent id
            /// "Ribbon" and exactly one argument is handled. When that argument is "False", the
            /// method registers script that posts back again with the same ids and "True"; any
            /// other argument dispatches on senderId, and only Publish calls funcBtnSaveClick.
            /// Example: "Ribbon&lt;;&gt;Ribbon.ListForm.Edit.Commit.Publish&lt;;&gt;False" triggers
            /// a second postback ending "&lt;;&gt;True", which runs the save handler.
            /// </summary>
            public static void ListItemProcessRibbonEvents(object thisClass, Page page, Action<object, EventArgs> funcBtnSaveClick)
            {
                // GetPageParams strips certain characters from keys, but "__EVENTARGUMENT"
                // contains none of them, so the lookup by its plain name still works.
                Dictionary<string, string> pageParams = GetPageParams(page.Request);

                if (pageParams.Keys.Contains("__EVENTARGUMENT"))
                {
                    string senderParentId, senderId;
                    string[] args;
                    bool isConverted = ConvertFromClientControlEventArg(pageParams["__EVENTARGUMENT"], out senderParentId, out senderId, out args);

                    if (isConverted && senderParentId == "Ribbon")
                    {
                        if (args.Length == 1)
                        {
                            string arg = args[0];

                            // false.ToString() is "False" and the comparison is case-sensitive, so
                            // a lower-case "false" takes the else branch and counts as a confirmed
                            // command.
                            if (arg == false.ToString())
                            {
                                JavaScriptBuilder.SetStartupScript(thisClass, page, JavaScriptBuilder.CodeDoPostBack(ConvertToClientControlEventArg(senderParentId, senderId, new[] { true.ToString() })));
                            }
                            else
                            {
                                switch (senderId)
                                {
                                    case "Ribbon.ListForm.Edit.Commit.Publish":
                                        // The save handler gets null for both sender and event
                                        // args, so it must not depend on either.
                                        funcBtnSaveClick(null, null);
                                        break;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Builds "parent&lt;;&gt;sender&lt;;&gt;arg1&lt;;&gt;arg2…". With no args,
            /// ArrayToString returns null and the result ends in a trailing delimiter,
            /// "P&lt;;&gt;S&lt;;&gt;", which ConvertFromClientControlEventArg reads back as one
            /// empty argument.
            /// </summary>
            public static string ConvertToClientControlEventArg(string senderParentId, string senderId, params string[] args)
            {
                return senderParentId + GetDelimiter(1) + senderId + GetDelimiter(1) + ArrayToString(args.ToArray(), GetDelimiter(1));
            }

            /// <summary>
            /// Splits on GetDelimiter(1) keeping empty parts; fewer than three parts returns false
            /// with "" ids and an empty args array. Everything from the third part on becomes args,
            /// so "P&lt;;&gt;S&lt;;&gt;a&lt;;&gt;b" gives args {"a","b"}. A null argument string
            /// throws NullReferenceException on Split.
            /// </summary>
            public static bool ConvertFromClientControlEventArg(string clientControlEventArg, out string senderParentId, out string senderId, out string[] args)
            {
                senderParentId = "";
                senderId = "";
                args = new string[0];

                string[] clientControlEventArgSplited = clientControlEventArg.Split(new string[] { GetDelimiter(1) }, StringSplitOptions.None);

                if (clientControlEventArgSplited.Length < 3)
                    return false;

                senderParentId = clientControlEventArgSplited[0];
                senderId = clientControlEventArgSplited[1];
                args = clientControlEventArgSplited.Skip(2).ToArray();

                return true;
            }

            /// <summary>
            /// Sets CausesValidation to false, through reflection, on the control and every
            /// descendant whose type exposes a public property of that name, so postbacks from
            /// inside it no longer run page validators.
            /// </summary>
            public static void FixAspForm(Control control)
            {
                Control[] controls = GetChilds(new[] { control });

                Array.ForEach((controls.Select(it => new
                {
                    it = it,
                    property = it.GetType().GetProperty("CausesValidation"),
                }).Where(e => e.property != null).
                Select(e => new
                {
                    it = e.it,
                    property = e.property,
                })).ToArray(), pair =>
                {
                    pair.property.SetValue(pair.it, false, null);
                });
            }

            /// <summary>
            /// Flattens the control trees level by level: the given controls, then all their
            /// children, then grandchildren, until a level is empty. A root with children A and B,
            /// where A has child C, gives {root, A, B, C}; an empty input gives an empty array.
            /// </summary>
            public static Control[] GetChilds(Control[] controls)
            {
                List<Control> mControls = new List<Control>();

                Control[] controlTemp = controls;

                while (controlTemp.Length > 0)
                {
                    mControls.AddRange(controlTemp);
                    controlTemp = controlTemp.Select(it => it.Controls.Cast<Control>()).SelectMany(it2 => it2).ToArray();
                }

                return mControls.ToArray();
            }

            /// <summary>
            /// Reads the form page from the "URL" request parameter.
            /// </summary>
            public static ListDialogType GetListDialogType(HttpRequest httpRequest, out bool isLinkToItemClicked)
            {
                return GetListDialogType(httpRequest, out isLinkToItemClicked, "URL");
            }

            /// <summary>
            /// Picks the form type from which list form page name appears anywhere in the
            /// parameter, checked in the order New, Edit, Display; New is also the fallback for a
            /// missing parameter or any other page. For display forms isLinkToItemClicked is true
            /// when the request has a "Source" key but no "RootFolder" key. Params merges query
            /// string, form, cookies and server variables, so a key from any of them counts.
            /// </summary>
            public static ListDialogType GetListDialogType(HttpRequest httpRequest, out bool isLinkToItemClicked, string parameterUrlName)
            {
                isLinkToItemClicked = false;

                string urlParameterUrl = ToString(httpRequest.Params[parameterUrlName]);

                if (urlParameterUrl.Contains("NewItem.aspx"))
                {
                    return ListDialogType.New;
                }
                else if (urlParameterUrl.Contains("EditForm.aspx"))
                {
                    return ListDialogType.Edit;
                }
                else if (urlParameterUrl.Contains("DispForm.aspx"))
                {
                    isLinkToItemClicked = httpRequest.Params.AllKeys.Contains("Source") && !httpRequest.Params.AllKeys.Contains("RootFolder");
                    return ListDialogType.Disp;
                }

                return ListDialogType.New;
            }

            public static void SetListItemDialogTitle(object thisClass, Page page, ListDialogType listDialogType)
            {
                // Uses the title mapped to the dialog type in Consts.mListDialogTitles, or a fixed
                // fallback title for types not listed, and registers script that sets the dialog
                // title.
                string title = Consts.mListDialogTitles.Keys.Contains(listDialogType) ? Consts.mListDialogTitles[listDialogType] : "HarePoint Short URL";

                JavaScriptBuilder.SetStartupScript(thisClass, page, JavaScriptBuilder.CodeSetTitleSharepointListDialog(title));
            }

            /// <summary>
            /// Returns the "ID" request parameter as an int, or -1 when the key is absent or the
            /// value does not parse, such as "12a" or a number beyond Int32 range; Int32.TryParse
            /// here uses the current culture.
            /// </summary>
            public static int GetListDialogItemId(HttpRequest httpRequest)
            {
                string paramName = "ID";

                if (!httpRequest.Params.AllKeys.ToList().Contains(paramName))
                {
                    return -1;
                }

                string contextItemId = ToString(httpRequest.Params[paramName]);

                int currentItemId;

                bool isContextItemIdParsed = Int32.TryParse(contextItemId, out currentItemId);

                if (!isContextItemIdParsed)
                {
                    return -1;
                }

                return currentItemId;
            }
            #endregion

            /// <summary>
            /// Returns all request parameters as cleaned key to value, with null values turned into
            /// "". Cleaning removes the listed strings in order and then trims: "x&amp;amp;y"
            /// becomes "xamp;y", then "x;y", then "xy". Any key containing "amp", such as
            /// "example", loses it ("exle"). Two keys that clean to the same text make ToDictionary
            /// throw ArgumentException.
            /// </summary>
            public static Dictionary<string, string> GetPageParams(HttpRequest httpRequest)
            {
                Func<string, string> funcReplace = it =>
                {
                    string ret = it;

                    string[] mSymbols = new string[] { // Символы, которые заменяем в аргументах на пустую строку
                   "&", "amp", ",",".",";"};

                    Array.ForEach(mSymbols, str => { ret = ret.Replace(str, ""); });
                    ret = ret.Trim();

                    return ret;
                };

                return httpRequest.Params.AllKeys.Select(key => new { key = key, val = httpRequest.Params[key] }).ToDictionary(p => funcReplace(p.key), el => ToString(el.val));
            }

            /// <summary>
            /// True when some cleaned parameter key equals "WebApplicationId".
            /// </summary>
            public static bool IsWebApplicationSelectorEvent(Page page)
            {
                return GetPageParams(page.Request).Keys.Contains("WebApplicationId");
            }

            /// <summary>
            /// True when the string parses as an absolute URI; relative paths throw
            /// UriFormatException and null throws ArgumentNullException, both caught and reported
            /// as false.
            /// </summary>
            public static bool CheckUrl(string url)
            {
                try
                {
                    new Uri(url);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Parses text into a nullable value type, returning null instead of throwing when
            /// parsing fails; null input is first turned into "". Supported types are enums, bool,
            /// int, long, float, double, decimal, Guid and DateTime. Any other struct type throws
            /// NotSupportedException, so each new type needs its own branch here.
            /// </summary>
            public static T? TryParse<T>(string val) where T : struct
            {
                val = ToString(val);

                if (typeof(T).IsEnum)
                {
                    // Enums match only by exact, case-sensitive member name: for a member Edit,
                    // "Edit" parses while "edit" and numeric text give null.
                    return Enum.GetValues(typeof(T)).Cast<T>().Where(it => it.ToString() == val).Select(it => new T?(it)).FirstOrDefault();
                }

                Type type = typeof(T);

                // Integers are tried first, so "0" gives false and any other whole number, such as
                // "2" or "-1", gives true; other text goes to bool.TryParse, which accepts "true"
                // and "false" in any letter case.
                if (type == typeof(bool))
                {
                    int? val_int = TryParse<Int32>(val);

                    bool ret_bool;
                    bool isParsed;

                    if (val_int.HasValue)
                    {
                        isParsed = true;
                        ret_bool = Convert.ToBoolean(val_int.Value, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        isParsed = bool.TryParse(val, out ret_bool);
                    }

                    if (!isParsed)
                        return null;

                    return (T)(object)ret_bool;
                }
                else if (type == typeof(Int32) || type == typeof(Int64))
                {
                    // NumberStyles.Any with the invariant culture also accepts forms such as
                    // "1,000" as 1000 and "(5)" as -5.
                    NumberStyles numberStyles = NumberStyles.Any;

                    // A leading "0x" switches to hexadecimal, so "0x1F" becomes "1F" and parses to
                    // 31. Replace removes every "0x" in the text, not just the leading one, and
                    // HexNumber accepts no sign.
                    if (val.StartsWith("0x"))
                    {
                        val = val.Replace("0x", "");
                        numberStyles = NumberStyles.HexNumber;
                    }

                    if (type == typeof(Int32))
                    {
                        int ret_int;
                        bool isParsed = Int32.TryParse(val, numberStyles, CultureInfo.InvariantCulture, out ret_int);

                        if (!isParsed)
                            return null;

                        return (T)(object)ret_int;
                    }
                    else if (type == typeof(Int64))
                    {
                        long ret_long;
                        bool isParsed = Int64.TryParse(val, numberStyles, CultureInfo.InvariantCulture, out ret_long);

                        if (!isParsed)
                            return null;

                        return (T)(object)ret_long;
                    }
                }
                else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                {
                    // Normalises separators before parsing: more than one comma means commas group
                    // digits and are removed, more than one dot likewise, and a remaining comma
                    // becomes the decimal point. "1,5" gives 1.5, "1,234,567" gives 1234567, and
                    // "1.234.567,89" loses its dots and becomes 1234567.89.
                    if (val.Where(it => it == ',').Count() > 1)
                    {
                        val = val.Replace(",", "");
                    }

                    if (val.Where(it => it == '.').Count() > 1)
                    {
                        val = val.Replace(".", "");
                    }

                    val = val.Replace(",", ".");

                    if (type == typeof(float))
                    {
                        float ret_float;
                        bool isParsed = float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out ret_float);

                        if (!isParsed)
                            return null;

                        return (T)(object)ret_float;
                    }
                    else if (type == typeof(double))
                    {
                        double ret_double;
                        bool isParsed = double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out ret_double);

                        if (!isParsed)
                            return null;

                        return (T)(object)ret_double;
                    }
                    else if (type == typeof(decimal))
                    {
                        decimal ret_decimal;
                        bool isParsed = decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out ret_decimal);

                        if (!isParsed)
                            return null;

                        return (T)(object)ret_decimal;
                    }
                }
                else if (type == typeof(Guid))
                {
                    // new Guid throws FormatException for bad text, including the "" that null
                    // becomes, and every such input gives null.
                    Guid ret_Guid = Guid.Empty;
                    bool isParsed = true;
                    try
                    {
                        ret_Guid = new Guid(val);
                    }
                    catch
                    {
                        isParsed = false;
                    }

                    if (!isParsed)
                        return null;

                    return (T)(object)ret_Guid;
                }
                else if (type == typeof(DateTime))
                {
                    // A whole-number string is taken as a tick count before DateTime.TryParse is
                    // consulted, so "0" gives DateTime.MinValue rather than a parsed date. Other
                    // text falls back to DateTime.TryParse with the current culture. A negative
                    // tick count parses as a long and then throws ArgumentOutOfRangeException from
                    // the DateTime constructor.
                    long ret_DateTimeInTicks;
                    bool isParsedInTicks = Int64.TryParse(val, out ret_DateTimeInTicks);

                    DateTime ret_DateTimeFromString;
                    bool isParsedFromString = DateTime.TryParse(val, out ret_DateTimeFromString);

                    if (!isParsedInTicks)
                    {
                        if (!isParsedFromString)
                            return null;

                        return (T)(object)ret_DateTimeFromString;
                    }

                    return (T)(object)new DateTime(ret_DateTimeInTicks);
                }
                else if (type == typeof(Version))
                {
                    bool isParsed = false;
                    Version ret_version = null;

                    try
                    {
                        ret_version = new Version(val);
                        isParsed = true;
                    }
                    catch
                    {
                        isParsed = false;
                    }

                    if (!isParsed)
                        return null;

                    return (T)(object)ret_version;
                }

                throw new NotSupportedException(type.Name + " not supported");
            }

            /// <summary>
            /// Reference-type counterpart of TryParse that supports only Version: "1.2.3" gives a
            /// three-component Version and bad text gives null. Other types throw
            /// NotSupportedException. Null input reaches the Version constructor directly, which
            /// throws ArgumentNullException and so also yields null.
            /// </summary>
            public static T TryParseClass<T>(string val) where T : class
            {
                Type type = typeof(T);

                if (type == typeof(Version))
                {
                    bool isParsed = false;
                    Version ret_version = null;

                    try
                    {
                        ret_version = new Version(val);
                        isParsed = true;
                    }
                    catch
                    {
                        isParsed = false;
                    }

                    if (!isParsed)
                        return null;

                    return (T)(object)ret_version;
                }

                throw new NotSupportedException(type.Name + " not supported");
            }

            public static string GetSiteCentralAdministrationUrl()
            {
                // Uses the default-zone response URI of the local Central Administration
                // application and trims trailing slashes, so "/..." can be appended directly.
                return SPAdministrationWebApplication.Local.GetResponseUri(SPUrlZone.Default).AbsoluteUri.TrimEnd(new char[] { '/' });
            }

            public static SPSite GetSiteCentralAdministration()
            {
                // Opens a new SPSite the caller must dispose, as
                // GetServiceInfoCentralAdministration does with using; failure throws, since
                // GetSite(string) has no fallback.
                return GetSite(GetSiteCentralAdministrationUrl());
            }

            public static bool IsCodeInBrowser()
            {
                // True only inside a SharePoint request context; code in a console or timer
                // process sees null here.
                return SPContext.Current != null;
            }

            /// <summary>
            /// Replaces the web's user custom actions by name. It reopens the site and web by id,
            /// so changes go through its own objects, which the using blocks dispose. For each
            /// param every action with the same Name is deleted and the web updated; when install
            /// is true a new action is filled from the param and saved. Two params with the same
            /// Name leave only the second, since its delete removes what the first added.
            /// </summary>
            public static void MenuItemInstallUninstall(SPWeb spWebParam, SPUserCustomActionParam[] sctructSPUserCustomActions, bool install)
            {
                Guid siteGuid = spWebParam.Site.ID;
                Guid webGuid = spWebParam.ID;

                using (SPSite spSite = GetSite(siteGuid))
                {
                    using (SPWeb spWeb = GetWeb(spSite, webGuid))
                    {
                        spWeb.AllowUnsafeUpdates = true;

                        Array.ForEach(sctructSPUserCustomActions, sctructSPUserCustomAction =>
                        {
                            SPUserCustomAction[] userCustomActions = spWeb.UserCustomActions.Cast<SPUserCustomAction>().Where(it => it.Name == sctructSPUserCustomAction.Name).ToArray();

                            Array.ForEach(userCustomActions, spUserCustomAction =>
                            {
                                spUserCustomAction.Delete();
                            });

                            spWeb.Update();

                            if (install)
                            {
                                SPUserCustomAction userCustomAction = spWeb.UserCustomActions.Add();

                                sctructSPUserCustomAction.Fill(userCustomAction);

                                userCustomAction.Update();
                                spWeb.Update();
                            }
                        });
                    }
                }
            }
            #endregion

            public static void ListFieldTitleNameChange(Guid siteGuid, Guid webGuid, string listTitle, string fieldTitleDestinationTitle)
            {
                // Threading.TryUpdate runs the rename and hands back any exception instead of
                // throwing, and that exception is rethrown below so callers still see the failure.
                Exception exceptionHandleable = Threading.TryUpdate(() =>
                {
                    using (SPSite spSite = GetSite(siteGuid))
                    {
                        using (SPWeb spWeb = GetWeb(spSite, webGuid))
                            {
                                SPList spList = GetList(spWeb, listTitle);
                                // Targets the field by StaticName "LinkTitle"; SingleOrDefault
                                // throws if more than one field has that static name, and no
                                // change is made when none has it.
                                SPField fieldTitle = spList.Fields.Cast<SPField>().SingleOrDefault(it => it.StaticName == "LinkTitle");

                                if (fieldTitle != null)
                                {
                                    fieldTitle.Title = fieldTitleDestinationTitle;
                                    fieldTitle.Update();
                                }
                            }
                    }
                });

                if (exceptionHandleable != null)
                {
                    throw exceptionHandleable;
                }
            }

            /// <summary>
            /// Builds the "id;#name" text form of a user value: a user with ID 7 and Name "Sample"
            /// gives "7;#Sample".
            /// </summary>
            public static string GetListFieldUserValue(SPUser spUser)
            {
                return spUser.ID.ToString() + ";#" + spUser.Name;
            }

            public static bool IsFeatureEventReceiverRunnedFromVisualStudio()
            {
                // Compares the current process name with the substring "vssphost".
                Process currentProcess = Process.GetCurrentProcess();

                return currentProcess != null && currentProcess.ProcessName.Contains("vssphost");
            }

            #region SPObject Methods
            public static string GetSiteServerUrl(SPSite spSite)
            {
                return spSite.ServerRelativeUrl == "/" ?
                    GetSiteAbsoluteUrl(spSite) :
                    GetSiteAbsoluteUrl(spSite).Split(new string[] { spSite.ServerRelativeUrl }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            }

            public static string GetSiteAbsoluteUrl(SPSite spSite)
            {
                return spSite.Url;
            }

            public static string GetSiteRelativeUrl(SPSite spSite)
            {
                // Root sites map to "" so callers can append "/path" without producing "//path".
                return spSite.ServerRelativeUrl == "/" ?
                    "" : spSite.ServerRelativeUrl;
            }

            public static string GetWebAbsoluteUrl(SPWeb spWeb)
            {
                return spWeb.Url;
            }

            public static string GetWebRelativeUrl(SPWeb spWeb)
            {
                // Same root rule as GetSiteRelativeUrl, applied to a web.
                return spWeb.ServerRelativeUrl == "/" ?
                    "" : spWeb.ServerRelativeUrl;
            }

            public static string GetRelativeUrlFromAbsoluteUrl(string absoluteUrl, SPWeb spWebOfAbsoluteUrl)
            {
                string[] elementUrlPrefixParts = absoluteUrl.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);

                string[] webUrlPrefixParts = GetWebAbsoluteUrl(spWebOfAbsoluteUrl).Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);

                string[] elementUrlWithoutPrefix = elementUrlPrefixParts.Skip(webUrlPrefixParts.Length).ToArray();

                string elementUrl = "/" + Shared.ArrayToString(elementUrlWithoutPrefix, "/");

                return elementUrl;
            }
            #endregion

            #region Lists Methods
            /// <summary>
            /// Deletes and recreates lists described by classes, optionally restoring earlier item
            /// values. Each type's static fields are read by reflection: mTitle, mTemplateName and
            /// mTemplateGuidString give the list and template, and fields starting with "mColumn"
            /// name columns whose values are kept. Types whose template is not found are skipped.
            /// Every stage logs failures and continues, so one failing list does not stop the
            /// others.
            /// </summary>
            public static void ListsRecreate(SPWeb spWeb, Type[] listClassTypesWithTitleAndTemplateNameAndFieldNames, bool savePreviousValues)
            {
                // All field static names, and below those not read-only; the writable set decides
                // which values are saved and whether the new list matches the old one.
                Func<SPList, string[]> funcGetFieldNames = spList => { return spList.Fields.Cast<SPField>().Select(it => it.StaticName).ToArray(); };
                Func<SPList, string[]> funcGetFieldNamesCanWrite = spList => { return spList.Fields.Cast<SPField>().Where(it => !it.ReadOnlyField).Select(it => it.StaticName).ToArray(); };

                for (int indexListClassType = 0; indexListClassType < listClassTypesWithTitleAndTemplateNameAndFieldNames.Length; indexListClassType++)
                {
                    Type listClassType = listClassTypesWithTitleAndTemplateNameAndFieldNames[indexListClassType];

                    // Reads public and non-public static fields and keeps each value as text
                    // through ToString, so a null field becomes "".
                    var listPropertyNameValuePairs = listClassType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                        .Select(it => new { it = it, propertyName = it.Name }).Select(e => new { propertyName = e.propertyName, propertyValue = ToString(e.it.GetValue(null)) }).ToArray();

                    string listTitle = listPropertyNameValuePairs.Where(it => it.propertyName == "mTitle").Select(it => it.propertyValue).FirstOrDefault();
                    string listTemplateName = listPropertyNameValuePairs.Where(it => it.propertyName == "mTemplateName").Select(it => it.propertyValue).FirstOrDefault();
                    string listTemplateGuidString = listPropertyNameValuePairs.Where(it => it.propertyName == "mTemplateGuidString").Select(it => it.propertyValue).FirstOrDefault();

                    SPList spList = GetList(spWeb, listTitle);

                    // A missing or invalid mTemplateGuidString falls back to Guid.Empty, which
                    // must then equal the template's FeatureId exactly.
                    SPListTemplate listTemplate = GetListTemplate(spWeb, listTemplateName, TryParse<Guid>(listTemplateGuidString) ?? Guid.Empty);

                    if (listTemplate != null)
                    {
                        string[] spListPreviousFieldNames = new string[0];
                        string[] spListPreviousFieldNamesCanWrite = new string[0];
                        ValuesGroup<string, object>[][] previousListItemsValues = new ValuesGroup<string, object>[0][];

                        if (spList != null)
                        {
                            try
                            {
                                spListPreviousFieldNames = funcGetFieldNames(spList);
                                spListPreviousFieldNamesCanWrite = funcGetFieldNamesCanWrite(spList);
                            }
                            catch (Exception exception)
                            {
                                LogOSWriteError("Can't get spListPreviousFieldNames." + Environment.NewLine +
                                    "listTitle=" + listTitle + Environment.NewLine +
                                    "listTemplateName=" + listTemplateName,
                                    spWeb, exception);
                            }

                            // Values are saved only for mColumn fields whose value names a
                            // writable field of the current list, plus Created, Author, Modified
                            // and Editor when the list has them. mColumnA = "Url" on a list with a
                            // writable Url field saves Url; a column naming a field the list lacks
                            // is ignored.
                            string[] updatedFieldNames = listPropertyNameValuePairs.Where(it => it.propertyName.StartsWith("mColumn") && !string.IsNullOrEmpty(it.propertyValue) && spListPreviousFieldNamesCanWrite.Contains(it.propertyValue)).Select(it => it.propertyValue).
                                Concat(new string[] { "Created", "Author", "Modified", "Editor" }.Where(it => spListPreviousFieldNames.Contains(it))).ToArray();

                            try
                            {
                                // Snapshots each item as field-name/value pairs in the order of
                                // updatedFieldNames; if reading fails the snapshot stays empty and
                                // nothing is restored later.
                                previousListItemsValues = GetListItems(spList).Select(spListItem => new
                                        {
                                            spListItem = spListItem,
                                            fieldNameValuePairs = updatedFieldNames.
                                                Select(fieldName => new ValuesGroup<string, object>() { mVal1 = fieldName, mVal2 = spListItem[fieldName] }).ToArray(),
                                        }
                                ).Select(e => e.fieldNameValuePairs).ToArray();
                            }
                            catch (Exception exception)
                            {
                                LogOSWriteError("Can't get previousListItemsValues." + Environment.NewLine +
                                    "listTitle=" + listTitle + Environment.NewLine +
                                    "listTemplateName=" + listTemplateName,
                                    spWeb, exception);
                            }
                        }

                        try
                        {
                            // The list is deleted and re-added here whether or not it existed
                            // before, using the feature id of the template just found.
                            ListsAddDelete(spWeb, new ValuesGroup<string, string, Guid>[] { new ValuesGroup<string, string, Guid>() { mVal1 = listTitle, mVal2 = listTemplateName, mVal3 = listTemplate.FeatureId} }, true);
                        }
                        catch (Exception exception)
                        {
                            LogOSWriteError("Can't recreate list." + Environment.NewLine +
                                "listTitle=" + listTitle + Environment.NewLine +
                                "listTemplateName=" + listTemplateName,
                                spWeb, exception);
                        }

                        try
                        {
                            // Reloads the list after recreation, since the earlier SPList refers
                            // to the deleted one.
                            spList = GetList(spWeb, listTitle);

                            string[] spListNewFieldNamesCanWrite = funcGetFieldNamesCanWrite(spList);

                            // Counts new writable field names that also appear among the old ones
                            // and compares with the number of new ones, so values are restored
                            // only when the new list brings no unknown writable field. Old {Title,
                            // A, B} with new {Title, A} gives 2 matches of 2, restore; new {Title,
                            // C} gives 1 of 2, no restore. A list that did not exist before has an
                            // empty old set, so nothing is restored.
                            bool isSameFields = spListPreviousFieldNamesCanWrite.Join(spListNewFieldNamesCanWrite, previousFieldName => previousFieldName, newFieldName => newFieldName,
                                (previousFieldName, newFieldName) => previousFieldName).Count() == spListNewFieldNamesCanWrite.Length;

                            if (isSameFields)
                            {
                                if (savePreviousValues)
                                    Array.ForEach(previousListItemsValues, it => Threading.List.ItemAdd(ref spList, it));
                            }
                        }
                        catch (Exception exception)
                        {
                            LogOSWriteError("Can't set previous list items values to new list." + Environment.NewLine +
                                "listTitle=" + listTitle + Environment.NewLine +
                                "listTemplateName=" + listTemplateName,
                                spWeb, exception);
                        }
                    }
                }
            }

            /// <summary>
            /// For each (title, template name, template feature id) entry, removes every list with
            /// that title and, when isAdd is true, creates a new list with an empty description
            /// from the template. Entries whose template is not found are logged and skipped before
            /// anything is deleted.
            /// </summary>
            public static void ListsAddDelete(SPWeb spWeb, ValuesGroup<string, string, Guid>[] pairsListTitleListTemplateNameFeatureGuid, bool isAdd)
            {
                for (int index = 0; index < pairsListTitleListTemplateNameFeatureGuid.Length; index++)
                {
                    var pair = pairsListTitleListTemplateNameFeatureGuid[index];

                    string listTemplateName = pair.mVal2;
                    Guid featureTemplateGuid = pair.mVal3;

                    SPListTemplate listTemplate = GetListTemplate(spWeb, listTemplateName, featureTemplateGuid);

                    if (listTemplate == null)
                    {
                        LogOSWriteError("Can't find list template with name \"" + listTemplateName + "\"", spWeb, null);
                        continue;
                    }

                    // Matches by exact Title, so every list sharing the title is deleted, not just
                    // one.
                    SPList[] spListsForDelete = spWeb.Lists.Cast<SPList>().Where(it => it.Title == pair.mVal1).ToArray();

                    Array.ForEach(spListsForDelete, spList =>
                    {
                        spWeb.Lists.Delete(spList.ID);
                    });

                    spWeb.Update();

                    // The template is looked up again after the delete and web update, and the add
                    // is skipped with a log entry if it can no longer be found.
                    listTemplate = GetListTemplate(spWeb, listTemplateName, featureTemplateGuid);

                    if (listTemplate == null)
                    {
                        LogOSWriteError("Can't find list template with name \"" + listTemplateName + "\"", spWeb, null);
                        continue;
                    }

                    if (isAdd)
                    {
                        spWeb.Lists.Add(pair.mVal1, "", listTemplate);
                        spWeb.Update();
                    }
                }
            }

            public static SPListTemplate GetListTemplate(SPWeb spWeb, string templateName, Guid featureTemplateGuid)
            {
                // Needs both name and feature id to match; SingleOrDefault gives null for no match
                // and throws InvalidOperationException when more than one template matches both.
                return spWeb.ListTemplates.Cast<SPListTemplate>().SingleOrDefault(it => it.Name == templateName && it.FeatureId == featureTemplateGuid);
            }
            #endregion

            /// <summary>
            /// Opens a new site by id through the zone fallbacks of GetSite, then its root web when
            /// webId is null or the given web otherwise, with AllowUnsafeUpdates on. Any failure,
            /// including GetSite returning null, leaves both outs null. The caller owns and must
            /// dispose the returned objects.
            /// </summary>
            public static void RefreshSiteAndWeb(Guid siteId, Guid? webId, out SPSite spSite, out SPWeb spWeb)
            {
                try
                {
                    spSite = GetSite(siteId);

                    spWeb = !webId.HasValue ? spSite.RootWeb : GetWeb(spSite, webId.Value);
                    spWeb.AllowUnsafeUpdates = true;
                }
                catch
                {
                    spSite = null;
                    spWeb = null;
                }
            }

            #region List Properties Methods
            /// <summary>
            /// Local counterpart of the remote setter: ensures the key item exists, then writes
            /// "value" through Threading.List.ItemUpdate; returns false only when the properties
            /// list is missing.
            /// </summary>
            public static bool ListPropertiesSetProperty(SPWeb spWeb, string propertyName, string propertyValue)
            {
                SPListItem spListItemProperty = ListPropertiesGetPropertyItem(spWeb, propertyName, true);

                if (spListItemProperty == null)
                {
                    return false;
                }

                Threading.List.ItemUpdate(ref spListItemProperty, new ValuesGroup<string, object>[] { new ValuesGroup<string, object>() { mVal1 = "value", mVal2 = propertyValue}});

                return true;
            }

            /// <summary>
            /// Reads all items of the properties list found by title and returns the first whose
            /// "key" equals propertyName. When missing and isAddIfNoExists is true, it adds an item
            /// carrying only the key, whose value stays empty until the caller sets it.
            /// </summary>
            private static SPListItem ListPropertiesGetPropertyItem(SPWeb spWeb, string propertyName, bool isAddIfNoExists)
            {
                SPList listJalroVanProperties = GetList(spWeb, "HarePoint Short URL Properties");

                if (listJalroVanProperties == null)
                {
                    return null;
                }

                SPListItem spListItemProperty = GetListItem(GetListItems(listJalroVanProperties), it => ToString(it["key"]) == propertyName);

                if (spListItemProperty == null)
                {
                    if (isAddIfNoExists)
                    {
                        spListItemProperty = Threading.List.ItemAdd(ref listJalroVanProperties, new ValuesGroup<string, object>[] { new ValuesGroup<string, object>() { mVal1 = "key", mVal2 = propertyName } });
                    }
                }

                return spListItemProperty;
            }

            public static string ListPropertiesGetProperty(SPWeb spWeb, string propertyName)
            {
                SPListItem spListItemProperty = ListPropertiesGetPropertyItem(spWeb, propertyName, false);

                // Gives "" when the list or item is missing or the value is null, unlike the
                // remote overload, which gives null for a missing item.
                return ToString(spListItemProperty == null ? null : spListItemProperty["value"]);
            }
            #endregion

            #region Solutions Methods
            public static SPSolution GetCurrentSolution(SPFarm spFarm)
            {
                // Looks the solution up by the id in Consts.mApplicationSolutionId, unlike
                // GetThisSolution, which searches by file name.
                return spFarm.Solutions[Consts.mApplicationSolutionId];
            }

            public static SPWebApplication[] GetWebApplicationsWhereDeployedSolution(SPFarm spFarm)
            {
                // Lists the web applications the solution is deployed to; callers filter these
                // further by feature.
                return GetCurrentSolution(spFarm).DeployedWebApplications.Cast<SPWebApplication>().ToArray();
            }
            #endregion

            #region Server SiteCollections Methods
            public static SPSite[] GetSitesOfWebApplications(SPWebApplication[] spWebApplications)
            {
                // Enumerates every site collection of the given applications, disposing each
                // enumerated object and reopening it by id through GetSite. The returned SPSite
                // objects are therefore new, opened in GetSite's zone order and owned by the
                // caller. A site GetSite cannot open in any zone appears as null in the result.
                return spWebApplications.Select(it => it.Sites).SelectMany(it => it).Select(it => { using (it) return GetSite(it.ID); }).ToArray();
            }
            #endregion

            #region Web Methods
            /// <summary>
            /// Returns the webs of all given site collections and reports in exceptions the sites
            /// where listing or opening failed. Web URLs and ids are read under elevated privileges
            /// from a separately opened copy of each site, which is disposed. The webs are then
            /// opened through the caller's spSite without elevation, so they carry the caller's
            /// permissions and the caller owns them.
            /// </summary>
            public static SPWeb[] GetWebsOfSites(SPSite[] spSites, out SPSite[] exceptions)
            {
                List<SPSite> exceptionsList = new List<SPSite>();

                SPWeb[] spWebs = spSites.Select(spSite =>
                {
                    Guid siteGuid = spSite.ID;
                    
                    ValuesGroup<string, Guid>[] webUrlGuids = null;
                    Exception exceptionSite = null;

                    List<SPWeb> spWebsList = new List<SPWeb>();

                    try
                    {
                        SPSecurity.RunWithElevatedPrivileges(() =>
                            {
                                try
                                {
                                    using (SPSite spSiteForGettingWebs = GetSite(siteGuid))
                                    {
                                        // Only URL and id are kept from AllWebs, so none of the
                                        // elevated SPWeb objects leave the elevated block.
                                        webUrlGuids = spSiteForGettingWebs.AllWebs.Cast<SPWeb>().Select(it => new ValuesGroup<string, Guid>() { mVal1 = it.Url, mVal2 = it.ID }).ToArray();
                                    }
                                }
                                catch (Exception exceptionAllWebs)
                                {
                                    webUrlGuids = null;
                                    exceptionSite = exceptionAllWebs;
                                }
                            }
                        );
                    }
                    catch (Exception exception1)
                    {
                        webUrlGuids = null;
                        exceptionSite = exception1;
                    }

                    // A failure to list the webs logs the site and adds it to exceptions, and no
                    // webs are returned for that site.
                    if (exceptionSite != null)
                    {
                        LogOSWriteError("Can't get sites of site collection \"" + spSite.Url + "\".", exceptionSite);
                        exceptionsList.Add(spSite);
                    }
                    else
                    {
                        Action<ValuesGroup<string, Guid>> action = null;
                        {
                            bool hasExceptions = false;

                            // Each web is opened separately; a failing web is logged and skipped
                            // while the others are still returned, and the site is added to
                            // exceptions at most once.
                            Array.ForEach((exceptionSite == null ? webUrlGuids : new ValuesGroup<string, Guid>[0]),
                                action = webUrlGuid =>
                                {
                                    try
                                    {
                                        SPWeb spWebFromGuid = GetWeb(spSite, webUrlGuid.mVal2);
                                        spWebsList.Add(spWebFromGuid);
                                    }
                                    catch (Exception spWebException)
                                    {
                                        hasExceptions = true;
                                        LogOSWriteError("Can't get site \"" + webUrlGuid.mVal1 + "\" of site collection \"" + spSite.Url + "\".", spWebException);
                                    }
                                }
                            );

                            if (hasExceptions)
                            {
                                exceptionsList.Add(spSite);
                            }
                        }
                    }

                    return spWebsList.ToArray();
                }
                ).Select(it => it).SelectMany(it => it).ToArray();

                exceptions = exceptionsList.ToArray();

                return spWebs;
            }
            #endregion

            #region Cryptography Methods
            /// <summary>
            /// Returns an empty array for null or "", which becomes "" after Base64. The buffer is
            /// read only after the StreamWriter is disposed: disposing it flushes the text and
            /// closes the CryptoStream, which writes the final padded block. MemoryStream.ToArray
            /// still works after the stream is closed.
            /// </summary>
            private static byte[] EncryptSimmetric(SymmetricAlgorithm symmetricAlgorithm, string plainText)
            {
                if (string.IsNullOrEmpty(plainText))
                {
                    return new byte[0];
                }

                byte[] cipherText;

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, symmetricAlgorithm.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                        {
                            streamWriter.Write(plainText);
                        }

                        cipherText = memoryStream.ToArray();
                    }
                }

                return cipherText;
            }

            /// <summary>
            /// An empty array gives "" without touching the cipher. Data that does not decrypt with
            /// the given algorithm throws CryptographicException from the reader. StreamWriter and
            /// StreamReader both default to UTF-8 here, which keeps the text round trip consistent.
            /// </summary>
            private static string DecryptSimmetric(SymmetricAlgorithm symmetricAlgorithm, byte[] cipherText)
            {
                if (cipherText.Length == 0)
                {
                    return "";
                }

                string plainText = null;

                using (MemoryStream memoryStream = new MemoryStream(cipherText))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, symmetricAlgorithm.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader(cryptoStream))
                        {
                            plainText = streamReader.ReadToEnd();
                        }
                    }
                }

                return plainText;
            }
            #endregion

            #region Web Service Methods
            public static string GetWebServiceUrl(string webUrl, WebServiceReference webService, bool isVtiBinFolder)
            {
                // Concatenates directly, so webUrl must not end with "/"; a web URL plus
                // RemoteCaller with isVtiBinFolder false ends in
                // "/_layouts/JalroVan/RemoteCaller.asmx".
                return webUrl + GetWebServiceRelativeUrl(webService, isVtiBinFolder);
            }

            public static string GetWebServiceRelativeUrl(WebServiceReference webService, bool isVtiBinFolder)
            {
                // The layouts path keeps the enum name's case while the _vti_bin path lower-cases
                // it: RemoteCaller gives "/_layouts/JalroVan/RemoteCaller.asmx" or
                // "/_vti_bin/remotecaller.asmx".
                if (!isVtiBinFolder)
                {
                    return "/_layouts/JalroVan/" + webService.ToString() + ".asmx";
                }
                else
                {
                    return "/_vti_bin/" + webService.ToString().ToLower() + ".asmx";
                }
            }

            /// <summary>
            /// Overload for callers that do not need the exception.
            /// </summary>
            public static T GetWebServiceInstance<T>(RemoteCallerWrapper.SPSServiceInfo spsServiceInfo, Action<T> actionServiceCheckAccess) where T : SoapHttpClientProtocol, new()
            {
                Exception exception;

                return GetWebServiceInstance<T>(spsServiceInfo, actionServiceCheckAccess, out exception);
            }

            /// <summary>
            /// Creates the SOAP proxy inside RunWithElevatedPrivileges with the service URL,
            /// default credentials and pre-authentication, then runs the caller's access check on
            /// it. Any exception from construction, the check or the elevation itself makes the
            /// method return null and hand the exception out, so a non-null result means the check
            /// passed.
            /// </summary>
            public static T GetWebServiceInstance<T>(RemoteCallerWrapper.SPSServiceInfo spsServiceInfo, Action<T> actionServiceCheckAccess, out Exception exception) where T : SoapHttpClientProtocol, new()
            {
                string url = spsServiceInfo.ServiceAbsoluteUrl;

                exception = null;
                Exception exceptionTemp = null;

                T ret = default(T);

                try
                {
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        try
                        {
                            ret = new T();
                            ret.Url = url;
                            ret.UseDefaultCredentials = true;
                            ret.PreAuthenticate = true;

                            actionServiceCheckAccess(ret);
                        }
                        catch (Exception exceptionCase)
                        {
                            exceptionTemp = exceptionCase;
                        }
                    });
                }
                catch (Exception e)
                {
                    exceptionTemp = e;
                }

                exception = exceptionTemp;
                    
                if (exception != null)
                {
                    ret = default(T);
                }

                return ret;
            }

            /// <summary>
            /// Overload for callers that do not need the exception.
            /// </summary>
            public static TFuncRet WebServiceCall<TService, TFuncRet>(RemoteCallerWrapper.SPSServiceInfo spsServiceInfo, Func<TService, TFuncRet> func) where TService : SoapHttpClientProtocol, new()
            {
                Exception exception;

                return WebServiceCall<TService, TFuncRet>(spsServiceInfo, func, out exception);
            }

            /// <summary>
            /// Creates a fresh proxy the same way as GetWebServiceInstance and runs func on it. On
            /// any exception the result is default(TFuncRet); for value types that is 0 or false,
            /// indistinguishable from a real result unless the caller checks the exception out
            /// value.
            /// </summary>
            public static TFuncRet WebServiceCall<TService, TFuncRet>(RemoteCallerWrapper.SPSServiceInfo spsServiceInfo, Func<TService, TFuncRet> func, out Exception exception) where TService : SoapHttpClientProtocol, new()
            {
                string url = spsServiceInfo.ServiceAbsoluteUrl;

                exception = null;
                Exception exceptionTemp = null;

                TFuncRet ret = default(TFuncRet);
                TService webService = default(TService);

                try
                {
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        try
                        {
                            webService = new TService();
                            webService.Url = url;
                            webService.UseDefaultCredentials = true;
                            webService.PreAuthenticate = true;

                            ret = func(webService);
                        }
                        catch (Exception exceptionCase)
                        {
                            exceptionTemp = exceptionCase;
                        }
                    });
                }
                catch (Exception e)
                {
                    exceptionTemp = e;
                }

                exception = exceptionTemp;
                        
                if (exception != null)
                {
                    ret = default(TFuncRet);
                }

                return ret;
            }
            #endregion

            #region Xml Methods
            public static XmlDocument ConvertLinqToXmlDocument(XDocument xDocument)
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                // Round-trips through text: XDocument.ToString omits any XML declaration, and with
                // XmlResolver null the loader resolves no external DTDs or entities.
                xmlDocument.Load(new StringReader(xDocument.ToString()));
                return xmlDocument;
            }

            public static XDocument ConvertXmlToLinqDocument(XmlNode xmlNode)
            {
                // Parses the node's OuterXml as a complete document, so the node must be an
                // element or a whole document; a text node's markup does not parse.
                return XDocument.Parse(xmlNode.OuterXml);
            }
            #endregion

            #region Html Element Methods
            public static string GetTextForHtmlElement(string text)
            {
                // Angle brackets are replaced before newlines, so the inserted "<br/>" tags are
                // not themselves escaped; only Environment.NewLine sequences become breaks.
                return text.Replace("<", "&lt").Replace(">", "&gt").Replace(Environment.NewLine, "<br/>");
            }
            #endregion

            /// <summary>
            /// A password-mode TextBox does not render its Text into the value attribute, so the
            /// attribute is set as well to keep the text in the rendered field.
            /// </summary>
            public static void SetPasswordTextBoxText(TextBox textBox, string value)
            {
                textBox.Text = value;
                textBox.Attributes["value"] = value;
            }

            /// <summary>
            /// Splits into blocks of blockSize in original order, the last block holding the
            /// remainder; the block count is the ceiling of length / size. 10 elements with size 4
            /// give 2.5, rounded up to 3 blocks of 4, 4 and 2. A size of zero or less puts all
            /// elements into one block.
            /// </summary>
            public static T[][] SplitElements<T>(T[] elements, int blockSizeParam)
            {
                int blockSize = blockSizeParam <= 0 ? elements.Length : blockSizeParam;

                decimal splitValue = ((decimal)elements.Length / (decimal)blockSize);

                int countOfBlocks = Math.Truncate(splitValue) == splitValue ? (int)splitValue : (int)splitValue + 1;

                // The object array only supplies countOfBlocks indices; block i takes at most
                // blockSize elements starting at i * blockSize.
                T[][] splitedElementsByBlocks = new object[countOfBlocks].Select((it, ind) => ind).Select(ind => elements.Skip(ind * blockSize).Take(blockSize).ToArray()).ToArray();

                return splitedElementsByBlocks;
            }

            #region Items Methods
            public static SPListItem[] GetListItems(SPList spList)
            {
                // All items, with no view or query filter.
                return GetListItems(spList, null, null);
            }

            public static SPListItem[] GetListItems(SPList spList, SPView spView, SPQuery spQuery)
            {
                // A view contributes its Query as one more filter beside spQuery; null view and
                // null query are dropped, so both null returns all items.
                return GetListItems(spList, new[] { spView == null ? null : new SPQuery() { Query = spView.Query }, spQuery }.Where(it => it != null).ToArray());
            }

            /// <summary>
            /// Returns the list's items that satisfy every query. Each query runs at the list root
            /// and again inside each folder found, level by level, collecting only non-folder
            /// items; the results are intersected by item ID with the unfiltered items. Items 1 to
            /// 4 with query A yielding 2, 4, 3 and query B yielding 3, 4 give items 3 and 4 in
            /// unfiltered order. A null list gives an empty array.
            /// </summary>
            public static SPListItem[] GetListItems(SPList spList, SPQuery[] spQueries)
            {
                if (spList == null)
                {
                    return new SPListItem[0];
                }

                SPListItem[] spListItemsWithoutQuery = spList.Items.Cast<SPListItem>().ToArray();

                if (spQueries.Length == 0)
                {
                    return spListItemsWithoutQuery;
                }

                List<SPListItem[]> queryResults = new List<SPListItem[]>();
                
                for (int i = 0; i < spQueries.Length; i++)
                {
                    SPQuery spQuery = spQueries[i];
                    
                    List<SPListItem> spListItemsWithQuery = new List<SPListItem>();

                    SPFolder[] rootFolders = new SPFolder[0];

                    do
                    {
                        // Only the CAML Query text is copied into the new SPQuery objects, so
                        // other settings of the passed queries, such as RowLimit or ViewFields,
                        // are not applied.
                        SPListItem[] spListItems = rootFolders.Length == 0 ? spList.GetItems(new SPQuery() { Query = spQuery.Query }).Cast<SPListItem>().ToArray() :
                            rootFolders.Select(folder => spList.GetItems(new SPQuery() { Query = spQuery.Query, Folder = folder }).Cast<SPListItem>()).SelectMany(it2 => it2).ToArray();

                        spListItemsWithQuery.AddRange(spListItems.Where(it => it.FileSystemObjectType != SPFileSystemObjectType.Folder && it.FileSystemObjectType != SPFileSystemObjectType.Invalid));

                        // The folders found in this pass become the starting points of the next
                        // one; the loop ends when a pass finds no folders.
                        rootFolders = spListItems.Where(it => it.FileSystemObjectType == SPFileSystemObjectType.Folder).Select(it => it.Folder).ToArray();
                    }
                    while (rootFolders.Length > 0);

                    queryResults.Add(spListItemsWithQuery.ToArray());
                }

                SPListItem[] itemsResult = spListItemsWithoutQuery;

                for (int i = 0; i < queryResults.Count; i++)
                {
                    // Join keeps the order and objects of itemsResult, so each pass narrows the
                    // set without reordering it.
                    itemsResult = itemsResult.Join(queryResults[i], it1 => it1.ID, it2 => it2.ID, (it1, it2) => it1).ToArray();
                }

                return itemsResult;
            }

            public static SPListItem GetListItem(SPListItem[] spListItems, int spListItemId)
            {
                return GetListItem(spListItems, it => it.ID == spListItemId);
            }

            public static SPListItem GetListItem(SPListItem[] spListItems, Func<SPListItem, bool> selector)
            {
                // First item for which the selector returns true, or null when none does.
                return spListItems.Where(it => selector(it)).FirstOrDefault();
            }
            #endregion

            #region Write To OS Log
            /// <summary>
            /// Creates the event source under the Application log if it is missing, with elevated
            /// privileges. All errors are swallowed, so without the rights to create a source the
            /// later writes are skipped silently.
            /// </summary>
            public static void LogOSRegisterSource()
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(
                        () =>
                        {
                            try
                            {
                                if (!EventLog.SourceExists("HarePoint Short URL"))
                                {
                                    EventLog.CreateEventSource("HarePoint Short URL", "Application");
                                }
                            }
                            catch
                            {
                            }
                        }
                    );
                }

                catch
                {
                }
            }

            public static void LogOSWriteInformation(string message, SPWeb spWeb)
            {
                try
                {
                    // Appends the web URL, or "null", to the message on a new line.
                    LogOSWriteInformation(message + Environment.NewLine +
                        "spWeb=" + (spWeb == null ? "null" : spWeb.Url)
                        );
                }
                catch
                {
                }
            }

            public static void LogOSWriteInformation(string message)
            {
                try
                {
                    LogOSWrite(message, EventLogEntryType.Information);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Same as the two-argument error overload with the web URL appended; a failure while
            /// reading spWeb.Url drops the whole entry.
            /// </summary>
            public static void LogOSWriteError(string message, SPWeb spWeb, Exception exception)
            {
                try
                {
                    LogOSWriteError(message + Environment.NewLine +
                        "spWeb=" + (spWeb == null ? "null" : spWeb.Url)
                        , exception);
                }
                catch
                {
                }
            }

            /// <summary>
            /// When exception is null the entry carries the stack trace captured here instead, so a
            /// message-only call still shows where it came from.
            /// </summary>
            public static void LogOSWriteError(string message, Exception exception)
            {
                string stackTrace = "";

                try
                {
                    var st = new StackTrace();
                    stackTrace = st.ToString();
                }
                catch
                {
                }

                try
                {
                    LogOSWrite(message + Environment.NewLine + (exception == null ? stackTrace : (exception.Message + Environment.NewLine + exception.StackTrace)), EventLogEntryType.Error);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Writes only when the event source exists, registration being LogOSRegisterSource's
            /// job; each entry ends with a "---" separator and the application version from Consts.
            /// Every failure is swallowed, so logging never throws to callers.
            /// </summary>
            public static void LogOSWrite(string message, EventLogEntryType eventType)
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(
                        () =>
                        {
                            try
                            {
                                if (EventLog.SourceExists("HarePoint Short URL"))
                                {
                                    using (EventLog eventLog = new EventLog())
                                    {
                                        eventLog.Source = "HarePoint Short URL";
                                        eventLog.WriteEntry(message + Environment.NewLine + "---" + Environment.NewLine + "version: " + Consts.ApplicationVersion.ToString(), eventType);
                                    }
                                }
                            }

                            catch
                            {
                            }
                        }
                    );
                }

                catch
                {
                }
            }
            #endregion

            #region WorkflowAction
            /// <summary>
            /// Adds or removes an authorizedType element under the workflow compiler's
            /// authorizedTypes section for each type, covering every type name ("*") in the type's
            /// namespace within its assembly. Assembly is the only attribute flagged unique, so it
            /// alone goes into the modification Name.
            /// </summary>
            public static void WorkflowActionRegisterInstallOrUninstall(SPWebApplication[] webApplications, Type[] workflowActionTypes, bool install, out SPWebApplication[] webApplicationsNotUpdated)
            {
                WebConfigModificationInstallOrUninstall(
                    webApplications, 
                    "configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes",
                    workflowActionTypes, 
                    "authorizedType", 
                    it => { 
                        return new ValuesGroup<string, string, bool>[] { new ValuesGroup<string, string, bool>() { mVal1 = "Assembly", mVal2 = it.Assembly.FullName, mVal3 = true }, new ValuesGroup<string, string, bool>() { mVal1 = "Namespace", mVal2 = it.Namespace, mVal3 = false }, new ValuesGroup<string, string, bool>() { mVal1 = "TypeName", mVal2 = "*", mVal3 = false }, new ValuesGroup<string, string, bool>() { mVal1 = "Authorized", mVal2 = "True", mVal3 = false } }; 
                    }, install, out webApplicationsNotUpdated);
            }
            #endregion

            #region HttpModule
            /// <summary>
            /// Adds or removes an add element under system.webServer/modules for each type. The
            /// short type Name is the identifying attribute, and the type attribute is the full
            /// name plus Consts.mAssemblyFullName rather than the type's own assembly name.
            /// </summary>
            public static void HttpModuleInstallOrUninstall(SPWebApplication[] webApplications, Type[] httpModulesTypes, bool install, out SPWebApplication[] webApplicationsNotUpdated)
            {
                WebConfigModificationInstallOrUninstall(
                    webApplications,
                    "configuration/system.webServer/modules",
                    httpModulesTypes,
                    "add",
                    it =>
                    {
                        return new ValuesGroup<string, string, bool>[] { new ValuesGroup<string, string, bool>() { mVal1 = "name", mVal2 = it.Name, mVal3 = true }, new ValuesGroup<string, string, bool>() { mVal1 = "type", mVal2 = it.FullName + ", " + Consts.mAssemblyFullName, mVal3 = false } };
                    }, install, out webApplicationsNotUpdated);
            }
            #endregion

            #region SafeControl
            /// <summary>
            /// Same pattern for entries under configuration/SharePoint/SafeControls, with the
            /// attribute values set in the lambda below and Assembly as the only identifying
            /// attribute.
            /// </summary>
            public static void SafeControlRegisterInstallOrUninstall(SPWebApplication[] webApplications, Type[] safeControlTypes, bool install, out SPWebApplication[] webApplicationsNotUpdated)
            {
                WebConfigModificationInstallOrUninstall(
                    webApplications,
                    "configuration/SharePoint/SafeControls",
                    safeControlTypes,
                    "SafeControl",
                    it =>
                    {
                        return new ValuesGroup<string, string, bool>[] { new ValuesGroup<string, string, bool>() { mVal1 = "Assembly", mVal2 = it.Assembly.FullName, mVal3 = true }, new ValuesGroup<string, string, bool>() { mVal1 = "Namespace", mVal2 = it.Namespace, mVal3 = false }, new ValuesGroup<string, string, bool>() { mVal1 = "TypeName", mVal2 = "*", mVal3 = false }, new ValuesGroup<string, string, bool>() { mVal1 = "Safe", mVal2 = "True", mVal3 = false }, new ValuesGroup<string, string, bool>() { mVal1 = "SafeAgainstScript", mVal2 = "False", mVal3 = false } };
                    }, install, out webApplicationsNotUpdated);
            }
            #endregion

            private static void WebConfigModificationInstallOrUninstall(SPWebApplication[] webApplications, string path, Type[] types, string tagName, Func<Type, ValuesGroup<string, string, bool>[]> funcGetAttributesNameValueIsUnique, bool install, out SPWebApplication[] webApplicationsNotUpdated)
            {
                WebConfigModificationInstallOrUninstall(
                    webApplications,
                    types.Select(type => new { type = type, attributesNameValue = funcGetAttributesNameValueIsUnique(type) }).Select(e =>
                    new
                    {
                        e = e,
                        attributesUniqueNameValue = e.attributesNameValue.Where(it => it.mVal3).ToArray(),
                    }).Select(e => new SPWebConfigModificationParam()
                            {
                                Name = tagName + Shared.ArrayToString(e.attributesUniqueNameValue.Select(it => "[@" + it.mVal1 + @"=""" + it.mVal2 + @"""]").ToArray(), ""),
                                Path = path,
                                Sequence = 0,
                                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                                Value = @"<" + (tagName) + " " + Shared.ArrayToString(e.e.attributesNameValue.Select(it => it.mVal1 + @"=""" + it.mVal2 + @"""").ToArray(), " ") + " />"
                            }).ToArray(), install, out webApplicationsNotUpdated);
            }

            /// <summary>
            /// For each web application, removes pending modifications with the same Name as each
            /// param, adds the new one when install is true, saves the application and applies the
            /// modifications through the administration or content service. Applications where
            /// saving or applying failed end up in webApplicationsNotUpdated. An exception outside
            /// those retried steps reports every application as not updated.
            /// </summary>
            private static void WebConfigModificationInstallOrUninstall(SPWebApplication[] webApplications, SPWebConfigModificationParam[] spWebConfigModificationParams, bool install, out SPWebApplication[] webApplicationsNotUpdated)
            {
                List<SPWebApplication> exceptions = new List<SPWebApplication>();
                
                try
                {
                    // Retry helper: runs the action up to 10 times, sleeping 1 second between
                    // attempts, or 10 seconds when the message contains busyExceptionText in any
                    // case. It returns the 10th exception, or null on success. The worst case with
                    // the busy text is 9 waits of 10 seconds, 90 seconds in all.
                    Func<Action, string, Exception> funcTryUpdate = (parFunc, busyExceptionText) =>
                    {
                        int count = 0;

                        bool isUpdated = false;

                        while (!isUpdated)
                        {
                            try
                            {
                                parFunc();
                                isUpdated = true;
                            }
                            catch (Exception exception)
                            {
                                bool isBusyException = !string.IsNullOrEmpty(busyExceptionText) && exception.Message.ToLower().Contains(busyExceptionText.ToLower());

                                count++;

                                if (count < 10)
                                {
                                    System.Threading.Thread.Sleep(isBusyException ? 10000 : 1000);
                                }
                                else
                                {
                                    return exception;
                                }
                            }
                        }

                        return null;
                    };

                    Array.ForEach(webApplications, spWebApplication =>
                    {
                        Array.ForEach(spWebConfigModificationParams, spWebConfigModificationParam =>
                        {
                            // Removing by Name before adding makes repeated installs replace
                            // rather than duplicate, and makes install false pure removal.
                            SPWebConfigModification[] spWebConfigModifications = spWebApplication.WebConfigModifications.Cast<SPWebConfigModification>().Where(it => it.Name == spWebConfigModificationParam.Name).ToArray();

                            Array.ForEach(spWebConfigModifications, spWebConfigModification =>
                            {
                                spWebApplication.WebConfigModifications.Remove(spWebConfigModification);
                            });

                            if (install)
                            {
                                SPWebConfigModification spWebConfigModification = new SPWebConfigModification();

                                spWebConfigModificationParam.Fill(spWebConfigModification);

                                spWebApplication.WebConfigModifications.Add(spWebConfigModification);
                            }
                        });

                        bool isSuccessUpdateStep = true;
                        Exception exceptionHandleable;

                        exceptionHandleable = funcTryUpdate(() =>
                            {
                                // Update persists the changed modification collection; no busy
                                // text is passed, so retries use the short delay.
                                spWebApplication.Update();
                            }, null);

                        if (exceptionHandleable != null)
                        {
                            // When the message contains the update-conflict text, the log entry
                            // adds a pointer to a support article about that condition.
                            LogOSWriteError("Can't update web application \"" + GetWebApplicationUrl(spWebApplication) + "\"." + Environment.NewLine + (exceptionHandleable.Message.Contains("An update conflict has occurred, and you must re-try this action.") ? "It's known problem. For resolve it - follow the steps, described in the article: http://support.microsoft.com/kb/939308." : ""), exceptionHandleable);
                        }

                        isSuccessUpdateStep &= exceptionHandleable == null;

                        exceptionHandleable = funcTryUpdate(() =>
                            {
                                if (spWebApplication.IsAdministrationWebApplication)
                                {
                                    // The apply runs on the service that owns the application; a
                                    // concurrent apply is recognised by its message and retried
                                    // with the long delay.
                                    SPWebService.AdministrationService.ApplyWebConfigModifications();
                                }
                                else
                                {
                                    SPWebService.ContentService.ApplyWebConfigModifications();
                                }
                            }, @"A web configuration modification operation is already running.");

                        if (exceptionHandleable != null)
                        {
                            LogOSWriteError("Can't apply web config modifications in " + (spWebApplication.IsAdministrationWebApplication ? "administration service" : "content service") + ".", exceptionHandleable);
                        }

                        isSuccessUpdateStep &= exceptionHandleable == null;

                        if (!isSuccessUpdateStep)
                        {
                            exceptions.Add(spWebApplication);
                        }
                    });

                    webApplicationsNotUpdated = exceptions.ToArray();
                }
                catch
                {
                    webApplicationsNotUpdated = webApplications.ToArray();
                }
            }

            public static string GetWebApplicationUrl(SPWebApplication spWebApplication)
            {
                // Default-zone URL of the application; AbsoluteUri keeps the trailing "/" of a
                // root URL, unlike GetSiteCentralAdministrationUrl, which trims it.
                return spWebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
            }

            public static SPWebApplication GetWebApplicationFromUrl(string url)
            {
                // The Uri constructor throws UriFormatException for text that is not an absolute
                // URI.
                return SPWebApplication.Lookup(new Uri(url));
            }

            #region Work flows Methods
            /// <summary>
            /// Gathers workflow associations of the web, of each list, and of each content type in
            /// lists with content types enabled. It keeps those that allow manual start and do not
            /// belong to a hidden list; web-level ones have no list and stay. The result is sorted
            /// by association name, and a null web gives an empty array.
            /// </summary>
            public static WorkflowAssociationInfo[] GetWorkFlowInfos(SPWeb spWeb)
            {
                if (spWeb == null)
                {
                    return new WorkflowAssociationInfo[0];
                }

                WorkflowAssociationInfo[] workflowsInfosWeb = spWeb.WorkflowAssociations.Cast<SPWorkflowAssociation>().Select(spWorkflowAssociation =>
                    new WorkflowAssociationInfo()
                    {
                        mWorkflowType = WorkflowType.Site,
                        mSPWorkflowAssociation = spWorkflowAssociation,
                    }).ToArray();

                WorkflowAssociationInfo[] workflowsInfosLists =
                    spWeb.Lists.Cast<SPList>().Select(list => new
                        {
                            list = list,
                            workflows = list.WorkflowAssociations.Cast<SPWorkflowAssociation>().Select(spWorkflowAssociation => new WorkflowAssociationInfo()
                                {
                                    mWorkflowType = WorkflowType.List,
                                    mSPWorkflowAssociation = spWorkflowAssociation,
                                    mSPList = list,
                                }).ToArray(),
                        }
                    ).Select(it => it.workflows).SelectMany(it => it).ToArray();

                WorkflowAssociationInfo[] workflowsInfosContentTypes = spWeb.Lists.Cast<SPList>().
                    Where(spList => spList.ContentTypesEnabled).
                    Select(spList => new
                    {
                        spList = spList,
                        workflowInfos = spList.ContentTypes.Cast<SPContentType>().
                            Select(spContentType => new
                            {
                                spContentType = spContentType,
                                workflowAssociations = spContentType.WorkflowAssociations.Cast<SPWorkflowAssociation>(),
                            }).
                            Select(e => e.workflowAssociations.Select(it =>
                                new WorkflowAssociationInfo()
                                {
                                    mWorkflowType = WorkflowType.ContentType,
                                    mSPWorkflowAssociation = it,
                                    mSPContentType = e.spContentType,
                                    mSPList = spList,
                                })).SelectMany(it => it)
                    }).Select(e => e.workflowInfos).SelectMany(it => it).
                    ToArray();

                WorkflowAssociationInfo[][] workflowsInfosTypesArray = new WorkflowAssociationInfo[][] { workflowsInfosWeb, workflowsInfosLists, workflowsInfosContentTypes };

                WorkflowAssociationInfo[] workflowsInfos = workflowsInfosTypesArray.SelectMany(it2 => it2).Where(it => it.mSPWorkflowAssociation.AllowManual && (it.mSPList == null || !it.mSPList.Hidden)).OrderBy(it => it.mSPWorkflowAssociation.Name).ToArray();

                return workflowsInfos;
            }

            /// <summary>
            /// In each subfolder of the web's "Workflows" folder, takes the first file ending
            /// ".xoml.wfconfig.xml" and reads it with the system's default ANSI encoding. Returns
            /// that text when the first Template element's Name equals the association's name or
            /// its base template's name. Gives null for a null association, a missing folder or no
            /// match. Any exception, such as a file without a Template element, ends the whole
            /// search with a log entry and null.
            /// </summary>
            public static string GetWorkflowConfigXml(SPWeb spWeb, SPWorkflowAssociation spWorkflowAssociation)
            {
                if (spWorkflowAssociation == null)
                {
                    return null;
                }

                try
                {
                    SPFolder workflowsFolder = spWeb.GetFolder("Workflows");

                    if (!workflowsFolder.Exists)
                    {
                        return null;
                    }

                    foreach (SPFolder workflowFolder in workflowsFolder.SubFolders.Cast<SPFolder>().ToArray())
                    {
                        SPFile workflowConfigFile = workflowFolder.Files.Cast<SPFile>().Where(it => it.Name.EndsWith(".xoml.wfconfig.xml")).FirstOrDefault();

                        if (workflowConfigFile != null && workflowConfigFile.Exists)
                        {
                            byte[] buffer;

                            using (Stream stream = workflowConfigFile.OpenBinaryStream())
                            {
                                buffer = new byte[stream.Length];

                                stream.Read(buffer, 0, (int)stream.Length);
                            }

                            string xoml = Encoding.Default.GetString(buffer);

                            XmlDocument xml = new XmlDocument();
                            xml.XmlResolver = null;

                            xml.LoadXml(xoml);

                            string xomlWorkflowName = xml.GetElementsByTagName("Template")[0].Attributes["Name"].Value;

                            if (xomlWorkflowName == spWorkflowAssociation.Name || (spWorkflowAssociation.BaseTemplate != null && xomlWorkflowName == spWorkflowAssociation.BaseTemplate.Name))
                            {
                                return xoml;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogOSWriteError("Can't get workflow config." + Environment.NewLine +
                        "spWorkflowAssociationName=" + (spWorkflowAssociation == null ? "" : spWorkflowAssociation.Name) + ".",
                    spWeb, exception);
                }

                return null;
            }

            public static WorkflowAssociationPropertiesInfo GetWorkflowAssociationPropertiesInfo(SPWeb spWeb, SPWorkflowAssociation spWorkflowAssociation)
            {
                string xoml = GetWorkflowConfigXml(spWeb, spWorkflowAssociation);

                return GetWorkflowAssociationPropertiesInfo(xoml);
            }

            /// <summary>
            /// Parses a workflow configuration XML into parameter descriptions and a content type
            /// id. Parameters come from the Parameters element under Initiation and field details
            /// from the Fields element under Initiation. Each parameter with both Name and Type
            /// attributes is paired with the first field of the same Name. Returns null for null
            /// xml, and no parameters when the Parameters element is missing.
            /// </summary>
            public static WorkflowAssociationPropertiesInfo GetWorkflowAssociationPropertiesInfo(string xml)
            {
                if (xml == null)
                {
                    return null;
                }

                XmlNode[] xmlNodeParameters = new XmlNode[0];
                XmlNode[] xmlNodesFields = new XmlNode[0];

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;

                xmlDocument.LoadXml(xml);

                XmlNode xmlNodeParametersParent = xmlDocument.GetElementsByTagName("Parameters").
                    Cast<XmlNode>().Where(it => it.ParentNode != null && it.ParentNode.Name == "Initiation").FirstOrDefault();

                if (xmlNodeParametersParent != null)
                {
                    xmlNodeParameters = xmlNodeParametersParent.
                        ChildNodes.Cast<XmlNode>().ToArray();
                }

                XmlNode xmlNodeFieldsParent = xmlDocument.GetElementsByTagName("Fields").
                    Cast<XmlNode>().Where(it => it.ParentNode != null && it.ParentNode.Name == "Initiation").FirstOrDefault();

                if (xmlNodeFieldsParent != null)
                {
                    xmlNodesFields = xmlNodeFieldsParent.
                        ChildNodes.Cast<XmlNode>().ToArray();
                }

                // The default is the Value of the first child of the field's Default element,
                // which is the text when that child is a text node and null for an element child.
                Func<XmlNode, string> funcGetDefaultValue = xmlNode =>
                {
                    XmlNode xmlNodeDefaultParent = xmlNode.ChildNodes.Cast<XmlNode>().Where(it4 => it4.Name == "Default").FirstOrDefault();

                    if (xmlNodeDefaultParent != null)
                    {
                        return xmlNodeDefaultParent.ChildNodes.Cast<XmlNode>().Select(it5 => it5.Value).FirstOrDefault();
                    }

                    return null;
                };

                // Choices come from the CHOICES child only when the field has a Format attribute;
                // otherwise the result is empty. Each choice pairs its DisplayName attribute, or
                // the node's Value when the attribute is missing, with its inner text.
                Func<XmlNode, ValuesGroup<string, string>[]> funcGetChoices = xmlNode =>
                {
                    XmlNode xmlNodeChoicesParent = xmlNode.ChildNodes.Cast<XmlNode>().Where(it4 => it4.Name == "CHOICES").FirstOrDefault();

                    if (xmlNodeChoicesParent != null)
                    {
                        if (xmlNode.Attributes.Cast<XmlAttribute>().Select(it8 => it8.Name).Contains("Format"))
                        {
                            return xmlNodeChoicesParent.
                                ChildNodes.Cast<XmlNode>().
                                Select(xmlNodeChoice => new ValuesGroup<string, string>()
                                {
                                    mVal1 = xmlNodeChoice.Attributes == null || !xmlNodeChoice.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("DisplayName") ?
                                        xmlNodeChoice.Value :
                                        xmlNodeChoice.Attributes["DisplayName"].Value,
                                    mVal2 = xmlNodeChoice.InnerText,
                                }).ToArray();
                        }
                    }

                    return new ValuesGroup<string, string>[0];
                };

                // Maps UserSelectionMode to a comma-separated selection set: "PeopleOnly" gives
                // "User,DL", "PeopleAndGroups" gives "User,DL,SecGroup,SPGroup", and anything else
                // null.
                Func<string, string> funcGetSelectionSet = userSelectionScope =>
                {
                    switch (userSelectionScope)
                    {
                        case "PeopleOnly":
                            return "User,DL";

                        case "PeopleAndGroups":
                            return "User,DL,SecGroup,SPGroup";
                    }

                    return null;
                };

                // Builds one WorkflowAssociationParameterInfo per qualifying parameter by
                // threading anonymous objects through successive Selects: field and default, then
                // choices, then UserSelectionScope parsed as an int, then selection set, then
                // choices of a child named AssignmentType. When that child exists its choices
                // replace the field's own. The parameter's Type becomes mValueType while the
                // field's Type becomes mType.
                WorkflowAssociationParameterInfo[] workflowAssociationParameterInfos =
                    xmlNodeParameters.Select(xmlNodeParameter => new
                    {
                        xmlNodeParameter = xmlNodeParameter,
                        attributesNames = xmlNodeParameter.Attributes.Cast<XmlAttribute>().Select(it2 => it2.Name).ToArray(),
                    }).
                    Where(e => e.attributesNames.Contains("Name") && e.attributesNames.Contains("Type")).
                    Select(e => new
                    {
                        et = e,
                        pair2 = xmlNodesFields.Where(xmlNodeField => xmlNodeField.Attributes["Name"].Value == e.xmlNodeParameter.Attributes["Name"].Value).Select(xmlNodeField =>
                                new
                                {
                                    xmlNodeField = xmlNodeField,
                                    defaultValue = funcGetDefaultValue(xmlNodeField),
                                }).
                            Select(xmlNodeField_DefaultValue =>
                                new
                                {
                                    xmlNodeField_DefaultValue = xmlNodeField_DefaultValue,
                                    choices = funcGetChoices(xmlNodeField_DefaultValue.xmlNodeField),
                                }
                            ).
                            Select(e2 => new
                            {
                                e2 = e2,
                                sharepointPeopleGroupId = e2.xmlNodeField_DefaultValue.xmlNodeField.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("UserSelectionScope") ?
                                    Shared.TryParse<int>(e2.xmlNodeField_DefaultValue.xmlNodeField.Attributes["UserSelectionScope"].Value) :
                                    null,
                            }).
                            Select(e3 => new
                            {
                                e3 = e3,
                                selectionSet = e3.e2.xmlNodeField_DefaultValue.xmlNodeField.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("UserSelectionMode") ?
                                    funcGetSelectionSet(e3.e2.xmlNodeField_DefaultValue.xmlNodeField.Attributes["UserSelectionMode"].Value) : null,
                            }).
                            Select(e4 => new
                            {
                                e4 = e4,
                                assignmentTypeChoices = e4.e3.e2.xmlNodeField_DefaultValue.xmlNodeField.ChildNodes.Cast<XmlNode>().Where(xmlNodeField2 => xmlNodeField2.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("Name") && xmlNodeField2.Attributes["Name"].Value == "AssignmentType").Select(xmlNodeField2 =>
                                    new
                                    {
                                        xmlNodeField2 = xmlNodeField2,
                                        choices2 = funcGetChoices(xmlNodeField2),
                                    }
                                ).Select(p => p.choices2).FirstOrDefault(),
                            }).
                            Select(e5 => new
                            {
                                type = e5.e4.e3.e2.xmlNodeField_DefaultValue.xmlNodeField.Attributes["Type"].Value,
                                defaultValue = e5.e4.e3.e2.xmlNodeField_DefaultValue.defaultValue,
                                choices = e5.assignmentTypeChoices == null ? e5.e4.e3.e2.choices : e5.assignmentTypeChoices,
                                sharepointPeopleGroupId = e5.e4.e3.sharepointPeopleGroupId,
                                selectionSet = e5.e4.selectionSet,
                            }).FirstOrDefault(),
                    }).
                    Select(e => new WorkflowAssociationParameterInfo()
                        {
                            mName = e.et.xmlNodeParameter.Attributes["Name"].Value,
                            mType = e.pair2.type,
                            mValueType = e.et.xmlNodeParameter.Attributes["Type"].Value,
                            mDefaultValue = new ValuesGroup<string, string>() { mVal1 = "", mVal2 = e.pair2.defaultValue },
                            mChoices = e.pair2.choices,
                            mSharepointPeopleGroupId = e.pair2.sharepointPeopleGroupId,
                            mSelectionSet = e.pair2.selectionSet,
                        }
                    ).ToArray();

                // The content type id comes from the Template element directly under
                // WorkflowConfig and is "" when that element or its ContentTypeID attribute is
                // missing.
                var xmlTemplateParent = xmlDocument.GetElementsByTagName("Template").Cast<XmlNode>().Where(it => it.ParentNode != null && it.ParentNode.Name == "WorkflowConfig").FirstOrDefault();
                string contentTypeId = xmlTemplateParent == null || !xmlTemplateParent.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("ContentTypeID") ? "" : xmlTemplateParent.Attributes["ContentTypeID"].Value;

                return new WorkflowAssociationPropertiesInfo()
                {
                    mContentTypeId = contentTypeId,
                    mWorkflowAssociationParameterInfos = workflowAssociationParameterInfos,
                };
            }
            #endregion

            #region SPWeb Methods
            public static SPList GetList(SPWeb spWeb, Guid listGuid)
            {
                try
                {
                    // GetList with throwError true throws for an unknown id, and the catch turns
                    // that into null.
                    return spWeb.Lists.GetList(listGuid, true);
                }
                catch
                {
                }

                return null;
            }

            public static SPList GetList(SPWeb spWeb, string listTitle)
            {
                try
                {
                    // TryGetList already returns null for an unknown title; the catch covers other
                    // failures.
                    return spWeb.Lists.TryGetList(listTitle);
                }
                catch
                {
                }

                return null;
            }

            public static SPList GetList(SPWeb spWeb, Func<SPList, bool> selector)
            {
                try
                {
                    // SingleOrDefault throws when more than one list matches, and the catch turns
                    // that into null, so duplicates look the same as no match.
                    return spWeb.Lists.Cast<SPList>().SingleOrDefault(it => selector(it));
                }
                catch
                {
                }

                return null;
            }
            #endregion

            #region Math Methods
            /// <summary>
            /// Returns whether val1 is a whole multiple of val2: 12 and 4 give 3, true; 10 and 4
            /// give 2.5, false. A zero divisor returns true instead of dividing.
            /// </summary>
            public static bool IsMultiplicity(decimal val1, decimal val2)
            {
                if (val2 == 0)
                {
                    return true;
                }

                decimal splitValue = val1 / val2;

                return Math.Truncate(splitValue) == splitValue;
            }
            #endregion

            #region DateTime
            /// <summary>
            /// Counts whole months from lower to greater by adding one month at a time until the
            /// running date passes greater; a step landing exactly on greater still counts.
            /// AddMonths clamps to the month's last day and the running value keeps that day, so a
            /// start on the 31st continues from the 30th after a 30-day month. A greater earlier
            /// than one month past lower gives 0.
            /// </summary>
            public static int TimeSpanMonth(DateTime lower, DateTime greater)
            {
                int monthCount = 0;

                while (true)
                {
                    lower = lower.AddMonths(1);

                    if (lower > greater)
                        return monthCount;

                    monthCount++;
                }
            }

            /// <summary>
            /// Same stepping with years; a start on a leap day continues from the 28th after the
            /// first step, because AddYears clamps it and the running value keeps it.
            /// </summary>
            public static int TimeSpanYear(DateTime lower, DateTime greater)
            {
                int yearCount = 0;

                while (true)
                {
                    lower = lower.AddYears(1);

                    if (lower > greater)
                        return yearCount;

                    yearCount++;
                }
            }
            #endregion

            #region SPSite Methods
            public static SPSite GetSite(Guid siteGuid)
            {
                // Opens in the current user's context, using the zone fallbacks of the token
                // overload.
                return GetSite(siteGuid, null);
            }

            public static SPSite GetSite(string siteUrl)
            {
                // No fallback or logging here; a failure to open throws to the caller.
                return new SPSite(siteUrl);
            }

            /// <summary>
            /// Tries the Intranet zone, then Default, then no explicit zone, logging each failure
            /// and returning null only when all three fail; with a token the site opens as that
            /// user. The returned SPSite is new and must be disposed by the caller.
            /// </summary>
            public static SPSite GetSite(Guid siteGuid, SPUserToken spUserToken)
            {
                try
                {
                    return spUserToken == null ? new SPSite(siteGuid, SPUrlZone.Intranet) : new SPSite(siteGuid, SPUrlZone.Intranet, spUserToken);
                }
                catch (Exception exception)
                {
                    LogOSWriteError("Can't open site with guid \"" + siteGuid + "\" in intranet zone.", exception);
                }

                try
                {
                    return spUserToken == null ? new SPSite(siteGuid, SPUrlZone.Default) : new SPSite(siteGuid, SPUrlZone.Default, spUserToken);
                }
                catch (Exception exception)
                {
                    LogOSWriteError("Can't open site with guid \"" + siteGuid + "\" in default zone.", exception);
                }

                try
                {
                    return spUserToken == null ? new SPSite(siteGuid) : new SPSite(siteGuid, spUserToken);
                }
                catch (Exception exception)
                {
                    LogOSWriteError("Can't open site with guid \"" + siteGuid + "\".", exception);
                }

                return null;
            }
            #endregion

            #region SPSite And SPWeb Methods
            /// <summary>
            /// Disposes the given webs, every web enumerated through AllWebs, and the site itself
            /// last. A null or unreadable site just skips the AllWebs part, and DisposeObjects
            /// filters out nulls.
            /// </summary>
            public static void DisposeSiteAndWebs(SPSite spSite, params SPWeb[] spWebs)
            {
                List<IDisposable> spObjects = new List<IDisposable>();

                spObjects.AddRange(spWebs);

                try
                {
                    spObjects.AddRange(spSite.AllWebs.Cast<SPWeb>().ToArray());
                }
                catch
                {
                }

                spObjects.Add(spSite);

                DisposeObjects(spObjects.ToArray());
            }

            /// <summary>
            /// Disposes each non-null object and ignores individual failures, so one object's
            /// exception does not keep the others from being disposed.
            /// </summary>
            public static void DisposeObjects(IDisposable[] objects)
            {
                try
                {
                    Array.ForEach(objects.Where(it => it != null).ToArray(), it =>
                    {
                        try
                        {
                            it.Dispose();
                        }
                        catch
                        {
                        }
                    });
                }
                catch
                {
                }
            }

            public static SPWeb GetWeb(SPSite spSite, Guid webGuid)
            {
                // OpenWeb returns a new SPWeb the caller must dispose.
                return spSite.OpenWeb(webGuid);
            }

            public static SPWeb GetWebNoOpen(SPSite spSite, Guid webGuid)
            {
                return spSite.AllWebs[webGuid];
            }

            public static SPWeb GetWeb(SPSite spSite, string webUrl)
            {
                string siteServerUrl = GetSiteServerUrl(spSite);

                string[] mainUrlParts = siteServerUrl.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                string[] webUrlParts = webUrl.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);

                string[] webUrlPartsWithoutMainUrl = webUrlParts.Skip(mainUrlParts.Length).ToArray();

                string webUrlForOpen = "/" + Shared.ArrayToString(webUrlPartsWithoutMainUrl, "/");

                return spSite.OpenWeb(webUrlForOpen);
            }
            #endregion

            /// <summary>
            /// Reads the local server's installed-products registry key, taking each value's data
            /// as a product code and mapping codes found in Consts.mSharepointProductsNamesByCodes
            /// to names; unknown codes are dropped. Any failure, including a missing key, is logged
            /// and gives null rather than an empty array.
            /// </summary>
            public static string[] GetSharepointProductsNames()
            {
                string serverName = "";

                try
                {
                    serverName = SPServer.Local.Name;

                    using (RegistryKey localMachine = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, serverName))
                    using (RegistryKey spWebServerExtensionsLocalMachine = localMachine.OpenSubKey("SOFTWARE\\Microsoft\\Shared Tools\\Web Server Extensions\\14.0\\WSS\\InstalledProducts\\", false))
                    {
                        string[] keyParamters = spWebServerExtensionsLocalMachine.GetValueNames();

                        return keyParamters.Select(keyParamName => new { keyParamName = keyParamName, keyParamValue = ToString(spWebServerExtensionsLocalMachine.GetValue(keyParamName)) }).
                            Select(e => new { e = e, productName = Consts.mSharepointProductsNamesByCodes.Keys.Contains(e.keyParamValue) ?
                                Consts.mSharepointProductsNamesByCodes[e.keyParamValue] : null }).Where(e => e.productName != null).Select(e => e.productName).ToArray();
                    }
                }
                catch (Exception exception)
                {
                    LogOSWriteError("Failed to get SharePoint product names." + Environment.NewLine + "serverName=" + serverName, exception);
                }

                return null;
            }

            #region Delegate Methods
            /// <summary>
            /// Builds a name-to-delegate map from the methods of thisClass's runtime type selected
            /// by Consts.mBindingFlagsAll: static methods bind without a target, instance methods
            /// to thisClass. Methods whose signature does not fit T yield null and are left out,
            /// because throwOnBindFailure is false. Two bindable methods with the same name make
            /// ToDictionary throw ArgumentException.
            /// </summary>
            public static Dictionary<string, T> GetDelegates<T>(object thisClass)
            {
                return thisClass.GetType().GetMethods(Consts.mBindingFlagsAll).
                        Select(methodInfo => new { methodInfo = methodInfo, delegateClientFunction = (T)(object)(methodInfo.IsStatic ? Delegate.CreateDelegate(typeof(T), methodInfo, false) : Delegate.CreateDelegate(typeof(T), thisClass, methodInfo, false)) }).
                        Where(e => e.delegateClientFunction != null).Select(e => new { methodInfoName = e.methodInfo.Name, delegateClientFunction = e.delegateClientFunction }).ToDictionary(p => p.methodInfoName, el => el.delegateClientFunction);
            }
            #endregion
        }
    }
