/*
 * Client-side wrappers that describe a remote web and expose its lists. SPSServiceInfo holds the
 * web URL, the site and web GUIDs and a web service's relative address. SPSWeb builds one for the
 * RemoteCaller service and hands it to its SPSListCollection, which passes it on to every SPSList
 * it creates. Lists are fetched through RemoteCallerServerFunctions on first enumeration and are
 * cached until RefreshLists is called. Each SPSList fetches its own field types when it is
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using JalroVan;

namespace RemoteCallerWrapper {
	public class SPSServiceInfo {
		#region Properties
		public String WebUrl { get; private set; }
		public Guid mSiteGuid { get; private set; }
		public Guid mWebGuid { get; private set; }
		public String ServiceRelativeUrl { get; private set; }
		/// <summary>
		/// Concatenated on each read, so WebUrl and ServiceRelativeUrl must join without a missing
		/// or doubled separator.
		/// </summary>
		public String ServiceAbsoluteUrl { get { return WebUrl + ServiceRelativeUrl; } }
		#endregion
		#region Constructors
		public SPSServiceInfo(String webUrl, Guid siteGuid, Guid webGuid, WebServiceReference webService, Boolean isVtiBinFolder) {
			Init(webUrl, siteGuid, webGuid, webService, isVtiBinFolder);
		}
		/// <summary>
		/// Reuses another service info's web URL and GUIDs but points at a different service.
		/// </summary>
		public SPSServiceInfo(SPSServiceInfo spsServiceInfo, WebServiceReference webService, Boolean isVtiBinFolder) {
			Init(spsServiceInfo.WebUrl, spsServiceInfo.mSiteGuid, spsServiceInfo.mWebGuid, webService, isVtiBinFolder);
		}
		void Init(String webUrl, Guid siteGuid, Guid webGuid, WebServiceReference webService, Boolean isVtiBinFolder) {
			WebUrl = webUrl;
			mSiteGuid = siteGuid;
			mWebGuid = webGuid;
			this.ServiceRelativeUrl = Shared.GetWebServiceRelativeUrl(webService, isVtiBinFolder);
		}
		#endregion
	}
	public class SPSWeb {
		#region Properties
		internal SPSServiceInfo mSPSServiceInfoLists;
		String mWebUrl;
		public SPSListCollection Lists { get; private set; }
		#endregion
		#region Constructors
		public SPSWeb(String webUrl, Guid siteGuid, Guid webGuid) {
			Init(webUrl, siteGuid, webGuid);
		}
		public SPSWeb(SPSServiceInfo spsServiceInfo) {
			Init(spsServiceInfo.WebUrl, spsServiceInfo.mSiteGuid, spsServiceInfo.mWebGuid);
		}
		void Init(String webUrl, Guid siteGuid, Guid webGuid) {
			mWebUrl = webUrl;
			// The lists service address uses the RemoteCaller service with isVtiBinFolder set to
			// true.
			mSPSServiceInfoLists = new SPSServiceInfo(webUrl, siteGuid, webGuid, WebServiceReference.RemoteCaller, true);
			Lists = new SPSListCollection(this);
		}
		#endregion
	}
	public class SPSListCollection : System.Collections.Generic.IEnumerable<SPSList> {
		internal SPSServiceInfo mSPSServiceInfo;
		SPSList[] mSPSLists;
		public SPSWeb Parent { get; private set; }
		/// <summary>
		/// Lists are fetched on first access, and later reads reuse the cached array until
		/// RefreshLists replaces it.
		/// </summary>
		SPSList[] mLists {
			get {
				if(mSPSLists == null)
					RefreshLists();
				return mSPSLists;
			}
		}
		internal SPSListCollection(SPSWeb parent) {
			Parent = parent;
			mSPSServiceInfo = Parent.mSPSServiceInfoLists;
		}
		public void RefreshLists() {
			// Each new SPSList also requests its own fields, so one refresh makes one GetLists
			// call plus one GetListFields call per list.
			mSPSLists = new RemoteCallerServerFunctions(mSPSServiceInfo).GetLists()
				.Select(it => new SPSList(this.Parent, it.mVal1, it.mVal2))
				.ToArray();
		}
		#region Implement IEnumerable
		public System.Collections.Generic.IEnumerator<SPSList> GetEnumerator() {
			return this.mLists.AsEnumerable().GetEnumerator();
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return this.mLists.GetEnumerator();
		}
		#endregion
	}
	public class SPSList {
		internal SPSServiceInfo mSPSServiceInfo;
		internal Dictionary<String, SPFieldType> mFieldTypes;
		public Guid ID { get; private set; }
		public String Name { get; private set; }
		public SPSWeb Parent { get; private set; }
		public SPSListItemCollection Items { get; private set; }
		public Boolean IsCorrupted { get; private set; }
		/// <summary>
		/// Construction makes remote calls. Any failure is caught and recorded in IsCorrupted, with
		/// Items and mFieldTypes left null, so callers must check IsCorrupted before using them.
		/// </summary>
		internal SPSList(SPSWeb parent, Guid listId, String listName) {
			ID = listId;
			Name = listName;
			Parent = parent;
			mSPSServiceInfo = Parent.mSPSServiceInfoLists;
			try {
				Items = new SPSListItemCollection(mSPSServiceInfo, this);
				// Keyed by internal field name; a duplicate name makes ToDictionary throw, which
				// also marks the list corrupted.
				mFieldTypes = new RemoteCallerServerFunctions(mSPSServiceInfo).GetListFields(ID).ToDictionary(p => p.mVal1, el => el.mVal2);
			} catch {
				IsCorrupted = true;
				Items = null;
				mFieldTypes = null;
			}
		}
	}
}
