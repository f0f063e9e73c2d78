/*
 * Stores and reads application settings as key/value items in a properties list reached through a
 * remote service, with each setting getting its own setter and getter pair. Setters and getters
 * share the overloads that find a list item by its "key" column and read or write its "value"
 * column. Values with several parts are joined with GetDelimiter(1) and split again on read. The
 * URL replacement getter first picks a default from the farm and then replaces it with the stored
 * web application, site and prefix when the stored value has exactly three parts.
 */
namespace My {
	using global::System;
	using global::System.Diagnostics;
	using global::System.Runtime.CompilerServices;
	using global::Microsoft.SharePoint;
	using global::System.Collections;
	using global::System.Collections.Generic;
	using global::System.Linq;
	using global::System.Text;
	using global::System.IO;
	/// <summary>
	/// Application common code, doesn't modify it.
	/// </summary>
	public static partial class Shared {
		public static void SettingsUrlReplacementSet(SPWeb spWeb, Microsoft.SharePoint.Administration.SPWebApplication spWebApplication, SPSite spSite, string urlPrefix) {
			ListPropertiesSetProperty(spWeb, "urlReplacement", spWebApplication.Id.ToString() + GetDelimiter(1) + spSite.ID + GetDelimiter(1) + urlPrefix);
		}

		public static bool SettingsUrlReplacementGet(Microsoft.SharePoint.Administration.SPFarm spFarm, SPWeb spWeb, out Microsoft.SharePoint.Administration.SPWebApplication spWebApplication, out SPSite spSite, out string urlPrefix) {
			return SettingsUrlReplacementGetFromValue(spFarm, ListPropertiesGetProperty(spWeb, "urlReplacement"), out spWebApplication, out spSite, out urlPrefix);
		}

		/// <summary>
		/// Returns true only when both a web application and a site end up set.
		/// </summary>
		static bool SettingsUrlReplacementGetFromValue(Microsoft.SharePoint.Administration.SPFarm spFarm, string urlReplacementValue, out Microsoft.SharePoint.Administration.SPWebApplication spWebApplication, out SPSite spSite, out string urlPrefix) {
			spWebApplication = null;
			spSite = null;
			urlPrefix = null;
			var spWebApplicationIds = GetWebApplicationsForUrlReplacing(spFarm);
			// Default choice: for each web application take its site with the shortest URL, then
			// keep the web application whose such site is shortest overall, with prefix "link".
			// Web applications without sites are skipped.
			var closest = spWebApplicationIds.Select(it => new { it, spSiteDef = GetSitesOfWebApplicationsForUrlReplacing(new[] { it }).OrderBy(it2 => it2.Url.Length).FirstOrDefault() }).Where(e => e.spSiteDef != null).OrderBy(e => e.spSiteDef.Url.Length).Select(e => new { spWebApplicationDef = e.it, spSiteDef = e.spSiteDef }).FirstOrDefault();
			if (closest != null) {
				spWebApplication = closest.spWebApplicationDef;
				spSite = closest.spSiteDef;
				urlPrefix = "link";
			}
			var parameters = ToString(urlReplacementValue).Split(new[] { GetDelimiter(1) }, StringSplitOptions.None);
			// Any other part count, including a missing property, leaves the default in place.
			if (parameters.Length == 3) {
				// The Guid comparison matches nothing when the part does not parse.
				var spWebApplicationDef = spWebApplicationIds.Where(it => it.Id == TryParse<Guid>(parameters[0])).FirstOrDefault();
				// An unknown stored web application or site returns false, but the out values keep
				// the defaults set above.
				if (spWebApplicationDef == null) {
					return false;
				}
				var spSiteDef = GetSitesOfWebApplicationsForUrlReplacing(new[] { spWebApplicationDef }).Where(it => it.ID == TryParse<Guid>(parameters[1])).FirstOrDefault();
				if (spSiteDef == null) {
					return false;
				}
				spWebApplication = spWebApplicationDef;
				spSite = spSiteDef;
				urlPrefix = parameters[2];
			}
			return spWebApplication != null && spSite != null;
		}

		public static void SettingLicensesSet(SPWeb spWeb, string[] keys) {
			ListPropertiesSetProperty(spWeb, "licenses", ArrayToString(keys, GetDelimiter(1)));
		}

		public static string[] SettingLicensesGet(SPWeb spWeb) {
			// A missing property gives an empty array. RemoveEmptyEntries also drops empty keys.
			return (ListPropertiesGetProperty(spWeb, "licenses") ?? "").Split(new[] { GetDelimiter(1) }, StringSplitOptions.RemoveEmptyEntries);
		}

		public static void SettingInstalledTimeSet(SPWeb spWeb, DateTime? dateTime) {
			// A null date is stored as an empty string, which the getter reads back as null.
			ListPropertiesSetProperty(spWeb, "installedTime", !dateTime.HasValue ? "" : dateTime.Value.Ticks.ToString());
		}

		public static DateTime? SettingInstalledTimeGet(SPWeb spWeb) {
			var value = ListPropertiesGetProperty(spWeb, "installedTime");
			var ticks = TryParse<long>(value);
			// The stored ticks become a DateTime again, so the Kind is not kept.
			return ticks != null ? new DateTime(ticks.Value) : (DateTime?)null;
		}

		static SPSListItem ListPropertiesGetPropertyItem(SPSServiceInfo spsServiceInfo, string propertyName, bool isAddIfNoExists) {
			// An access check through the remote caller runs first. If no service instance is
			// returned, the lookup fails with null.
			if (GetWebServiceInstance<JalroVan.RefRemoteCaller.RemoteCaller>(new SPSServiceInfo(spsServiceInfo, WebServiceReference.RemoteCaller, false), it => {
				it.CheckAccess();
			}) == null) {
				return null;
			}
			var spsWeb = new SPSWeb(spsServiceInfo);
			// The list is found by its display name, and null is returned if it is absent.
			var spsList = spsWeb.Lists.Where(it => it.Name == "HarePoint Short URL Properties").FirstOrDefault();
			if (spsList == null) {
				return null;
			}
			var listItem = spsList.Items.Where(it => ToString(it["key"]) == propertyName).FirstOrDefault();
			if (listItem == null) {
				if (isAddIfNoExists) {
					// A new item starts with an empty value, so the setter can then assign the
					// value.
					listItem = spsList.Items.AddRange(new[] { new[] {
								new ValuesGroup<string, object> { mVal1 = "key", mVal2 = propertyName },
								new ValuesGroup<string, object> { mVal1 = "value", mVal2 = "" }
							}}).FirstOrDefault();
				}
			}
			return listItem;
		}

		public static bool ListPropertiesSetProperty(SPSServiceInfo spsServiceInfo, string propertyName, string propertyValue) {
			var listItem = ListPropertiesGetPropertyItem(spsServiceInfo, propertyName, true);
			// False means the access check failed or the list is missing.
			if (listItem == null) {
				return false;
			}
			listItem["value"] = propertyValue;
			return true;
		}

		public static string ListPropertiesGetProperty(SPSServiceInfo spsServiceInfo, string propertyName) {
			var listItem = ListPropertiesGetPropertyItem(spsServiceInfo, propertyName, false);
			// Null is returned when there is no item, while an existing item with an empty value
			// gives its string form.
			return listItem != null ? ToString(listItem["value"]) : null;
		}

		public static string SettingServersCredentialsConvertToCryptedString(string domain, string userName, string password) {
			// Domain, user name and password are joined with the delimiter before being passed to
			// ConvertToCryptedString.
			return ConvertToCryptedString(ArrayToString(new[] {
				domain,
				userName,
				password}, GetDelimiter(1)));
		}
	}
}
