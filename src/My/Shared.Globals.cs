/*
 * Static helpers for a SharePoint solution. They build workflow association event-data XML from
 * parameter values and locate lists and workflow associations in a web. They open sites and webs
 * and record them in SiteAndWebDispose for later disposal, and read farm product and version data
 * through reflection. Smaller helpers cover dates, strings, encoding, threads and page redirects.
 * Most SharePoint lookups catch exceptions, log them through LogOSWriteError and return null, so
 * callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Text;
using System.Security.Cryptography;

using System.Reflection;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Utilities;

using System.Threading;

using System.Web;

using System.Web.Services;

using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

using System.Text.RegularExpressions;

namespace My {
    public static partial class Shared {
        #region SharePointIssue
        /// <summary>
        /// Emits one element per entry of workflowParameterInfos, named by mName. The value is
        /// taken from workflowParamValues when that dictionary has the name as a key, otherwise
        /// from mDefaultValue. A non-empty mVal1 is written verbatim after the element name as
        /// attribute text, and mVal2 becomes unescaped content. For example, name Approver with
        /// mVal1 empty and mVal2 x gives " &lt;Approver&gt;x&lt;/Approver&gt;". extendedParams adds
        /// the "d:" prefix and the InfoPath dfs:myFields envelope instead of a Data root. Lines are
        /// joined by ArrayToString with Environment.NewLine.
        /// </summary>
        public static string GetWorkflowAssociationPropertiesEventDataXmlFromValues(bool extendedParams, WorkflowAssociationParameterInfo[] workflowParameterInfos, Dictionary<string, ValuesGroup<string, string>> workflowParamValues) {
			return
				(extendedParams ? "<dfs:myFields xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:dms=\"http://schemas.microsoft.com/office/2009/documentManagement/types\" xmlns:dfs=\"http://schemas.microsoft.com/office/infopath/2003/dataFormSolution\" xmlns:q=\"http://schemas.microsoft.com/office/infopath/2009/WSSList/queryFields\" xmlns:d=\"http://schemas.microsoft.com/office/infopath/2009/WSSList/dataFields\" xmlns:ma=\"http://schemas.microsoft.com/office/2009/metadata/properties/metaAttributes\" xmlns:pc=\"http://schemas.microsoft.com/office/infopath/2007/PartnerControls\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><dfs:queryFields /><dfs:dataFields><d:SharePointListItem_RW>" :
				"<Data>") +
				Environment.NewLine +
				ArrayToString(
					(
						from e in (
							from info in workflowParameterInfos select new { pair = info, parameterName = info.mName }
						).Select(e => new { parameter = e, parameterValue = workflowParamValues.Keys.Contains(e.parameterName) ? workflowParamValues[e.parameterName] : e.pair.mDefaultValue })
						select
							" <" + (extendedParams ? "d:" : "") + e.parameter.parameterName +
							(
								string.IsNullOrEmpty(e.parameterValue.mVal1) ? "" :
								" " + e.parameterValue.mVal1
							) + ">" + e.parameterValue.mVal2 + "</" + (extendedParams ? "d:" : "") + e.parameter.parameterName + ">"
					).ToArray(),
					Environment.NewLine
				) + Environment.NewLine +
				(extendedParams ? "</d:SharePointListItem_RW></dfs:dataFields></dfs:myFields>" : "</Data>");
		}

		/// <summary>
		/// Finds the association whose Id matches in GetWorkFlowInfos(spWeb, false). It then
		/// returns the entry from the default GetWorkFlowInfos list that shares its BaseId and
		/// passes EqualsWithoutAssociation. It returns null when the first lookup finds nothing,
		/// and SingleOrDefault throws if either list holds more than one match.
		/// </summary>
		public static WorkflowAssociationInfo GetWorkflowAssociationLatestVersion(SPWeb spWeb, Guid workflowAssociationGuid) {
			WorkflowAssociationInfo[]
			workflowInfosPrevious = GetWorkFlowInfos(spWeb, false),
			workflowInfosLater = GetWorkFlowInfos(spWeb);
			WorkflowAssociationInfo
			workflowInfoPrevious = workflowInfosPrevious.SingleOrDefault(it => it.mSPWorkflowAssociation.Id == workflowAssociationGuid),
			workflowInfoLater = workflowInfoPrevious == null ? null : workflowInfosLater.SingleOrDefault(it => it.mSPWorkflowAssociation.BaseId == workflowInfoPrevious.mSPWorkflowAssociation.BaseId && WorkflowAssociationInfo.EqualsWithoutAssociation(it, workflowInfoPrevious));
			return workflowInfoLater;
		}

		

		#endregion SharePointIssue

		#region WorkflowAssociations

		/// <summary>
		/// Any exception from the lookup is logged and turned into a null result.
		/// </summary>
		public static SPList GetList(SPWeb spWeb, Guid listGuid) {
			try {
				return spWeb.Lists.GetList(listGuid, true);
			} catch (Exception ex) {
				LogOSWriteError("", ex);
			}
			return null;
		}
		/// <summary>
		/// TryGetList already gives null for an unknown title; the catch only covers other
		/// failures.
		/// </summary>
		public static SPList GetList(SPWeb spWeb, string listTitle) {
			try {
				return spWeb.Lists.TryGetList(listTitle);
			} catch (Exception ex) {
				LogOSWriteError("", ex);
			}
			return null;

		}
		/// <summary>
		/// More than one list satisfying selector makes SingleOrDefault throw, which is caught and
		/// logged, so duplicates also yield null.
		/// </summary>
		public static SPList GetList(SPWeb spWeb, Func<SPList, bool> selector) {
			try {
				return spWeb.Lists.Cast<SPList>().SingleOrDefault(it => selector(it));
			} catch (Exception ex) {
				LogOSWriteError("", ex);
			}
			return null;
		}
		/// <summary>
		/// url is appended after a slash to GetWebRelativeUrl(spWeb), so it must be relative to the
		/// web, e.g. "Lists/Tasks".
		/// </summary>
		public static SPList GetListByUrl(SPWeb spWeb, string url) {
			try {
				return spWeb.GetList(GetWebRelativeUrl(spWeb) + "/" + url);
			} catch (Exception ex) {
				LogOSWriteError("", ex);
			}
			return null;
		}
		public static SPList[] GetLists(SPWeb spWeb) { return GetLists(spWeb, false); }
		/// <summary>
		/// Reading DefaultViewUrl is the probe: a list whose read throws is dropped. With
		/// withCorrupted set, such a list is kept unless its message starts with "feature" and
		/// contains "not installed", so lists with missing features are always excluded. The result
		/// is null if enumerating the collection fails.
		/// </summary>
		public static SPList[] GetLists(SPWeb spWeb, bool withCorrupted) {
			try {
				return spWeb.Lists.Cast<SPList>().Where(it => {
					try {
						var DefaultViewUrl = it.DefaultViewUrl; // if corrupted, exception: invalid feature id
						return true;
					} catch (Exception ex) {
						var str = ex.Message.ToLower();
						if (withCorrupted && !(str.StartsWith("feature") && str.Contains("not installed"))) return true;
						
					}
					return false;
				}).ToArray();
			} catch (Exception ex) {
				LogOSWriteError("", ex);
			}
			return null;
		}
		#endregion WorkflowAssociations

		#region Globals
		/// <summary>
		/// Tells whether val1 is a whole multiple of val2: 10 and 2.5 give 4, so true; 10 and 3
		/// give 3.333…, so false. A zero val2 counts as true.
		/// </summary>
		public static bool IsMultiplicity(decimal val1, decimal val2) {
			if (val2 == 0) return true;
			var division = val1 / val2;
			return Math.Truncate(division) == division;
		}
		/// <summary>
		/// Counts whole months by stepping lower forward until it passes greater. AddMonths clamps
		/// the day, so Jan 31 becomes Feb 28 and then Mar 28, and later dates drift. Jan 31 to Mar
		/// 1 therefore gives 1, and greater before lower gives 0.
		/// </summary>
		public static int TimeSpanMonth(DateTime lower, DateTime greater) {
			var count = 0;
			while (true) {
				lower = lower.AddMonths(1);
				if (lower > greater) break;
				count++;
			}
			return count;
		}
		/// <summary>
		/// Same stepping by years; a Feb 29 start turns into Feb 28 after the first step and keeps
		/// that day.
		/// </summary>
		public static int TimeSpanYear(DateTime lower, DateTime greater) {
			var count = 0;
			while (true) {
				lower = lower.AddYears(1);
				if (lower > greater) break;
				count++;
			}
			return count;
		}

		#region Get site/web
		public static SPSite GetSite(Guid siteGuid) { return GetSite(siteGuid, null); }
		/// <summary>
		/// Construction errors propagate here, unlike the Guid overload, which logs them.
		/// </summary>
		public static SPSite GetSite(string siteUrl) {
			var spSite = new SPSite(siteUrl);
			SiteAndWebDispose.Add(spSite);
			return spSite;
		}
		/// <summary>
		/// When opening fails, the error is logged and null is passed to SiteAndWebDispose.Add and
		/// returned.
		/// </summary>
		public static SPSite GetSite(Guid siteGuid, SPUserToken spUserToken) {
			SPSite spSite = null;
			try {
				spSite = spUserToken == null ?
					new SPSite(siteGuid) :
					new SPSite(siteGuid, spUserToken);
			} catch (Exception ex) {
				LogOSWriteError("Can't open site with guid \"" + siteGuid + "\".", ex);
			}
			SiteAndWebDispose.Add(spSite);
			return spSite;
		}



		public static void DisposeSiteAndWebs(SPSite spSite, params SPWeb[] spWebs) {
			DisposeSiteAndWebs(new SPSite[] { spSite }, spWebs);
		}
		/// <summary>
		/// Webs are disposed before their sites.
		/// </summary>
		public static void DisposeSiteAndWebs(SPSite[] spSites, SPWeb[] spWebs) {
			DisposeObjects(spWebs);
			DisposeObjects(spSites);
		}
		public static void DisposeObjects(SPSite[] spSites) {
			// Each site's WorkflowManager is disposed before the site itself.
			DisposeObjects(spSites, it => { it.WorkflowManager.Dispose(); it.Dispose(); });
		}
		public static void DisposeObjects(SPWeb[] spWebs) {
			DisposeObjects(spWebs, it => it.Dispose());
		}
		/// <summary>
		/// Null entries are skipped, and a failing dispose is swallowed so the remaining objects
		/// still get disposed; a null array is caught and logged.
		/// </summary>
		public static void DisposeObjects<T>(T[] objects, Action<T> funcDispose) {
			try {
				var objs = objects.Where(it => it != null).ToArray();
				Array.ForEach(objs, it => { try { funcDispose(it); } catch { } });
			} catch (Exception ex) { LogOSWriteError("Dispose objects", ex); }
		}
		/// <summary>
		/// A null webGuid opens the web the SPSite was opened at. AllowUnsafeUpdates is set so
		/// callers can write without extra request validation. On failure null is registered and
		/// returned.
		/// </summary>
		public static SPWeb GetWeb(SPSite spSite, Guid? webGuid) {
			SPWeb spWeb = null;
			try {
				spWeb = webGuid == null ? spSite.OpenWeb() : spSite.OpenWeb((Guid)webGuid);
				spWeb.AllowUnsafeUpdates = true;
			} catch (Exception ex) {
				LogOSWriteError("Get web with guid \"" + webGuid + "\".", ex);
			}
			SiteAndWebDispose.Add(spWeb);
			return spWeb;
		}
		/// <summary>
		/// The returned web is not added to SiteAndWebDispose, so the caller must dispose it.
		/// </summary>
		public static SPWeb GetWebNoOpen(SPSite spSite, Guid webGuid) {
			return spSite.AllWebs[webGuid];
		}
		#endregion Get site/web

		#region Get products info
		/// <summary>
		/// Reads SPFarm.Local's Products property by reflection, with elevated privileges, and
		/// yields an empty result where that property doesn't exist. Each product guid is mapped
		/// through Consts.mSharepointProductsNamesByCodes, and unknown guids are dropped. The
		/// result is null only when an exception occurred.
		/// </summary>
		public static string[] GetSharepointProductsNames() { // sharepoint foundation 2010/2013
			string[] arRet = null;
			try {
				SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(() => {
					try {
						var spFarm = SPFarm.Local;
						var pi = spFarm.GetType().GetProperty("Products");
						var productGuids = pi == null ? new Guid[0] : ((IEnumerable<Guid>)pi.GetValue(spFarm, null)).ToArray();
						arRet = (
							from productGuid in productGuids
							select new { productGuid, productName = Consts.mSharepointProductsNamesByCodes.Keys.Contains(productGuid) ?
								Consts.mSharepointProductsNamesByCodes[productGuid] : null
							}
						).Where(e => e.productName != null).Select(e => e.productName).ToArray();
					} catch (Exception ex) {
						LogOSWriteError("Failed to get SharePoint product names.", ex);
					}
				}));
			} catch (Exception ex) {
				LogOSWriteError("Failed to get SharePoint product names.", ex);
			}
			return arRet;
		}
		/// <summary>
		/// Gives the Microsoft.SharePoint version this assembly references, or 0.0 when there is no
		/// such reference.
		/// </summary>
		public static Version GetSharepointDllVersion() { // microsoft.sharepoint.dll version
			var microsoftSharePointAssemblyName = Assembly.GetExecutingAssembly().GetReferencedAssemblies().Where(it => it.Name == "Microsoft.SharePoint").FirstOrDefault();
			if (microsoftSharePointAssemblyName != null) return microsoftSharePointAssemblyName.Version;
			return new Version();
		}
		/// <summary>
		/// Uses SPSite.CompatibilityLevel through reflection when the property exists; otherwise it
		/// falls back to Consts.SharepointVersionNumber.
		/// </summary>
		public static int GetSharepointUIVersion(SPSite spSite) {
			var ret = (int)Consts.SharepointVersionNumber;
			var pi = typeof(SPSite).GetProperties().Where(it => it.Name == "CompatibilityLevel").FirstOrDefault();
			if (pi != null) ret = (int)pi.GetValue(spSite, null);
			return ret;
		}
		#endregion Get products info
		#region Set/retreive of the settings

		/// <summary>
		/// Binds each method of thisClass's type to delegate type T. CreateDelegate with
		/// throwOnBindFailure false returns null for signatures that don't fit, and those are
		/// filtered out. Static methods are bound without a target, instance methods to thisClass.
		/// ToDictionary throws when two matching overloads share a name.
		/// </summary>
		public static Dictionary<string, T> GetDelegates<T>(object thisClass) {
			return thisClass.GetType().GetMethods(Consts.mBindingFlagsAll).Select(methodInfo => new { methodInfo, delegateClientFunction = (T)(object)(methodInfo.IsStatic ?
				Delegate.CreateDelegate(typeof(T), methodInfo, false) :
				Delegate.CreateDelegate(typeof(T), thisClass, methodInfo, false)) }).Where(e => e.delegateClientFunction != null).Select(e => new { methodInfoName = e.methodInfo.Name, e.delegateClientFunction }).ToDictionary(p => p.methodInfoName, el => el.delegateClientFunction);
		}



		/// <summary>
		/// Encodes UTF-16 bytes, so "A" becomes bytes 41 00 and then "QQA="; null or empty input is
		/// returned unchanged.
		/// </summary>
		public static string ConvertToBase64String(this string text) {
			return string.IsNullOrEmpty(text) ? text : Convert.ToBase64String(Encoding.Unicode.GetBytes(text));
		}
		public static string ConvertFromBase64String(this string cryptedText) {
			return string.IsNullOrEmpty(cryptedText) ? cryptedText : Encoding.Unicode.GetString(Convert.FromBase64String(cryptedText));
		}
		/// <summary>
		/// Encrypts with AES using Consts.mKey and Consts.mVector and Base64-encodes the bytes;
		/// ConvertFromCryptedString needs those same values to read it back.
		/// </summary>
		public static string ConvertToCryptedString(string text) {
			return Convert.ToBase64String(EncryptSimmetric(new AesManaged() { Key = Consts.mKey, IV = Consts.mVector }, text));
		}
		public static string ConvertFromCryptedString(string cryptedText) {
			return DecryptSimmetric(new AesManaged() { Key = Consts.mKey, IV = Consts.mVector }, Convert.FromBase64String(cryptedText));
		}

		#endregion Set/retreive of the settings
		#region Internet
		/// <summary>
		/// Converts the current UTC time into the web's regional time zone.
		/// </summary>
		public static DateTime GetWebTime(SPWeb spWeb) {
			var spTimeZone = spWeb.RegionalSettings.TimeZone;
			return spTimeZone.UTCToLocalTime(DateTime.UtcNow);
		}
		public static void RefreshPage() { RefreshPage(HttpContext.Current); }
		/// <summary>
		/// Redirects to the referrer, or to the current URL when there is none. Passing false for
		/// endResponse lets the page keep running after the redirect is queued.
		/// </summary>
		public static void RefreshPage(HttpContext httpContext) {
			httpContext.Response.Redirect((httpContext.Request.UrlReferrer ?? httpContext.Request.Url).AbsoluteUri, false);
		}
		/// <summary>
		/// Any exception is swallowed and default(T) is returned, so a failure looks the same as a
		/// real null or zero.
		/// </summary>
		public static T TryGetValue<T>(Func<T> function) {
			try { return function(); } catch { }
			return default(T);
		}
		#endregion Internet
		#region SharePoint extensions

		public static bool IsFeatureActivated(SPSite spSite, Guid featureGuid) {
			return IsFeatureActivated(spSite.Features, featureGuid);
		}
		public static bool IsFeatureActivated(SPWeb spWeb, Guid featureGuid) {
			return IsFeatureActivated(spWeb.Features, featureGuid);
		}
		/// <summary>
		/// Features with no Definition map to null and never match featureGuid.
		/// </summary>
		public static bool IsFeatureActivated(SPFeatureCollection features, Guid featureGuid) {
			return features.Cast<SPFeature>().Select(it => it.Definition != null ? (Guid?)it.Definition.Id : null).Contains(featureGuid);
		}
		/// <summary>
		/// Builds an absolute link to WrkStat.aspx, with ids in uppercase braced form such as {…}.
		/// The List parameter is omitted when the workflow has no ParentList.
		/// </summary>
		public static string GetWorkflowStatusUrlAbsolute(SPWorkflow spWorkflow) {
			return GetWebAbsoluteUrl(spWorkflow.ParentWeb) + "/" + GetLayoutsFolderRealtivePath() + "/" + "WrkStat.aspx?" +
				(spWorkflow.ParentList == null ? "" : "List=" + spWorkflow.ParentList.ID.ToString("B").ToUpper() + "&")
				+ "WorkflowInstanceID=" + spWorkflow.InstanceId.ToString("B").ToUpper();
		}


		/// <summary>
		/// The key is looked up case-insensitively, and the value is compared after lowering both
		/// sides.
		/// </summary>
		public static bool InstallerIsFullRemove(SPPropertyBag properties) {
			string
			key = Consts.mInstallerFullRemovingKeyName.ToLower(),
			val = Consts.mInstallerFullRemovingKeyValue.ToLower();
			return properties.Keys.Cast<string>().Select(it => it.ToLower()).Contains(key) && properties[key].ToLower() == val;
		}
		/// <summary>
		/// Returns Undefined when the key is absent or TryParse yields null for its value.
		/// </summary>
		public static InstallerActionKeyValue InstallerOption(SPPropertyBag scopeProperties) {
			string key = Consts.mInstallerActionKeyName.ToLower();
			if (!scopeProperties.Keys.Cast<string>().Contains(key)) return InstallerActionKeyValue.Undefined;
			var
			actionValue = ToString(scopeProperties[key]);
			var action = TryParse<InstallerActionKeyValue>(actionValue);
			return action == null ? InstallerActionKeyValue.Undefined : (InstallerActionKeyValue)action;
		}
		#endregion SharePoint extensions

		public static string GetLayoutsFolderRealtivePath() {
			return GetLayoutsOrControlsFolderRealtivePath("_layouts");
		}
		public static string GetControlsFolderRealtivePath() {
			return GetLayoutsOrControlsFolderRealtivePath("_controltemplates");
		}
		/// <summary>
		/// Appends "/15" when Consts.SharepointVersionYear is 2013 or later: "_layouts" becomes
		/// "_layouts/15".
		/// </summary>
		static string GetLayoutsOrControlsFolderRealtivePath(string folderName) {
			return folderName + (Consts.SharepointVersionYear >= 2013 ? @"/15" : @"");
		}
		#region Threading tools

		public static void TimerSleep(int interval) { TimerSleep(interval, null); }
		/// <summary>
		/// With a callback and an interval of at least 100 ms, sleeps in 100 ms steps and checks
		/// the callback before each step. The remainder is dropped, so 350 sleeps at most 300 ms.
		/// Otherwise it makes a single Sleep(interval).
		/// </summary>
		public static void TimerSleep(int interval, Func<bool> funcPrematureExit) {
			const int intervalStep = 100; // mc
			if (interval < intervalStep || funcPrematureExit == null) System.Threading.Thread.Sleep(interval);
			else {
				int iterations = interval / intervalStep;
				for (int i = 0; i < iterations; i++) {
					if (funcPrematureExit()) return;
					System.Threading.Thread.Sleep(intervalStep);
				}
			}
		}
		#endregion Threading tools

		#region String tools

		public static string ListFieldAdd(SPFieldCollection spFieldCollection, string name, string displayName, bool Required, string strFieldType) {
			return ListFieldAdd(spFieldCollection, name, displayName, Required, strFieldType, new Dictionary<string, string>{});
		}
		public static string ListFieldAdd(SPFieldCollection spFieldCollection, string name, string displayName, bool Required, string strFieldType, string group) {
			return ListFieldAdd(spFieldCollection, name, displayName, Required, strFieldType, new Dictionary<string, string> { { "Group", group } });
		}
		/// <summary>
		/// Writes the required attributes into the caller's dictionary, overwriting any same-named
		/// keys. Name, StaticName and InternalName all get name, and Required is "TRUE" or "FALSE".
		/// SetAttribute escapes the values before the XML goes to AddFieldAsXml, whose result is
		/// returned.
		/// </summary>
		public static string ListFieldAdd(SPFieldCollection spFieldCollection, string name, string displayName, bool Required, string strFieldType, Dictionary<string, string> additionalProperties) {
			var props = additionalProperties;
			props["DisplayName"] = displayName;
			props["Type"] = strFieldType;
			props["Required"] = Required.ToString().ToUpper();
			props["Name"] = name;
			props["StaticName"] = name;
			props["InternalName"] = name;

			var xmlElement = new XmlDocument().CreateElement("Field");
			Array.ForEach(props.ToArray(), it => xmlElement.SetAttribute(it.Key, it.Value));
			return spFieldCollection.AddFieldAsXml(xmlElement.OuterXml);
		}
		/// <summary>
		/// Replaces the literal tokens "{0}", "{1}" and so on by position: ("{0}-{1}", "a", "b")
		/// gives "a-b". Other braces are left alone, and tokens with no argument stay as written.
		/// </summary>
		public static string StringFormat(string sourceString, params string[] replaces) {
			return StringFormat(sourceString, replaces.Select((it, ind) => new string[] {
				"{" + ind + "}", it
			}).ToArray());
		}
		/// <summary>
		/// Replacements run in order on the running result, so ("{0}", "{1}", "x") first gives
		/// "{1}" and then "x".
		/// </summary>
		public static string StringFormat(string sourceString, string[][] replaces) {
			var str = sourceString;
			for (int i = 0; i < replaces.Length; i++) {
				str = str.Replace(replaces[i][0], replaces[i][1]);
			}
			return str;
		}


		#endregion String tools
		#endregion Globals
		#region WAIT AND TERMINATE
		public static void WaitForThread(Thread thread) { WaitForThread(thread, null); }
		/// <summary>
		/// A null waitInterval waits until the thread ends. With a value, Join returns after that
		/// many milliseconds even if the thread is still running. A null or finished thread returns
		/// at once.
		/// </summary>
		public static void WaitForThread(Thread thread, int? waitInterval) {
			if (thread != null && thread.IsAlive) {
				if (waitInterval == null) thread.Join();
				else thread.Join((int)waitInterval);
			}
		}
		/// <summary>
		/// Only a live thread is aborted; null or finished threads are ignored.
		/// </summary>
		public static void TerminateThread(Thread thread) {
			if (thread != null && thread.IsAlive) thread.Abort();
		}
		#endregion WAIT AND TERMINATE
	}
}
