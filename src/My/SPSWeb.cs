/*
 * Models a remote SharePoint web on the client side. SPSWeb builds the address of the RemoteCaller
 * service, and lists and their field types are fetched through RemoteCallerServerFunctions at that
 * address. The web, its SPSListCollection and every SPSList share one SPSServiceInfo instance.
 * Lists load lazily on first enumeration, and each list fetches its field types as soon as it is
 * built.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace My
{
    public class SPSServiceInfo
    {
        public String WebUrl
        { get; private set; }
        public Guid mSiteGuid
        { get; private set; }
        public Guid mWebGuid
        { get; private set; }
        public String ServiceRelativeUrl
        { get; private set; }
        /// <summary>
        /// No separator is inserted between the two parts.
        /// </summary>
        public String ServiceAbsoluteUrl { get { return WebUrl + ServiceRelativeUrl; } }

        public SPSServiceInfo(String webUrl, Guid siteGuid, Guid webGuid, WebServiceReference webService, Boolean isVtiBinFolder)
        {
            Init(webUrl, siteGuid, webGuid, webService, isVtiBinFolder);
        }

        /// <summary>
        /// Keeps the web and site identity of an existing info object but points it at a different
        /// service.
        /// </summary>
        public SPSServiceInfo(SPSServiceInfo spsServiceInfo, WebServiceReference webService, Boolean isVtiBinFolder)
        {
            Init(spsServiceInfo.WebUrl, spsServiceInfo.mSiteGuid, spsServiceInfo.mWebGuid, webService, isVtiBinFolder);
        }

        private void Init(String webUrl, Guid siteGuid, Guid webGuid, WebServiceReference webService, Boolean isVtiBinFolder)
        {
            WebUrl = webUrl;
            mSiteGuid = siteGuid;
            mWebGuid = webGuid;
            ServiceRelativeUrl = webService.GetWebServiceRelativeUrl(isVtiBinFolder);
        }
    }

    public class SPSWeb
    {
        internal SPSServiceInfo mSPSServiceInfoLists;

        private String mWebUrl;
        public SPSListCollection Lists
        { get; private set; }

        public SPSWeb(String webUrl, Guid siteGuid, Guid webGuid)
        {
            Init(webUrl, siteGuid, webGuid);
        }

        public SPSWeb(SPSServiceInfo spsServiceInfo)
        {
            Init(spsServiceInfo.WebUrl, spsServiceInfo.mSiteGuid, spsServiceInfo.mWebGuid);
        }

        private void Init(String webUrl, Guid siteGuid, Guid webGuid)
        {
            mWebUrl = webUrl;

            // Lists are always reached through the RemoteCaller service, with the folder flag set
            // to true.
            mSPSServiceInfoLists = new SPSServiceInfo(webUrl, siteGuid, webGuid, WebServiceReference.RemoteCaller, true);

            // The service info must be set before this call, because the collection's constructor
            // reads it from the web.
            Lists = new SPSListCollection(this);
        }
    }

    public class SPSListCollection: IEnumerable<SPSList>
    {
        internal SPSServiceInfo mSPSServiceInfo;

        public SPSWeb Parent
        { get; private set; }
        private SPSList[] mSPSLists;

        /// <summary>
        /// The lists are loaded on first access and then cached. Later changes on the server appear
        /// only after RefreshLists is called.
        /// </summary>
        private SPSList[] mLists
        {
            get
            {
                if (mSPSLists == null)
                {
                    RefreshLists();
                }
                return mSPSLists;
            }
        }

        internal SPSListCollection(SPSWeb parent)
        {
            Parent = parent;
            mSPSServiceInfo = Parent.mSPSServiceInfoLists;
        }

        public void RefreshLists()
        {
            // Replaces the whole cached array. Each pair from GetLists gives a list's id and name,
            // and each SPSList constructor makes its own field query. A refresh of n lists
            // therefore makes at least n+1 remote calls.
            mSPSLists = (from it in new RemoteCallerServerFunctions(mSPSServiceInfo).GetLists()
                         select new SPSList(Parent, it.mVal1, it.mVal2)).ToArray();
        }

        public IEnumerator<SPSList> GetEnumerator()
        { return mLists.AsEnumerable().GetEnumerator(); }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        { return mLists.GetEnumerator(); }
    }

    public class SPSList
    {
        internal SPSServiceInfo mSPSServiceInfo;

        public Guid ID
        { get; private set; }
        public String Name
        { get; private set; }

        public SPSWeb Parent
        { get; private set; }
        public SPSListItemCollection Items
        { get; private set; }

        internal Dictionary<String, SPFieldType> mFieldTypes;

        public Boolean IsCorrupted
        { get; private set; }

        internal SPSList(SPSWeb parent, Guid listId, String listName)
        {
            ID = listId;
            Name = listName;
            Parent = parent;

            mSPSServiceInfo = Parent.mSPSServiceInfoLists;

            // Any exception while creating the items or loading the fields marks the list
            // corrupted and leaves Items and the field types null. Callers should check
            // IsCorrupted before using them.
            try
            {
                Items = new SPSListItemCollection(mSPSServiceInfo, this);
                // ToDictionary throws on a repeated field name, which also lands in the catch
                // below.
                mFieldTypes = new RemoteCallerServerFunctions(mSPSServiceInfo).GetListFields(ID).ToDictionary(p => p.mVal1, el => el.mVal2);
            }
            catch
            {
                IsCorrupted = true;
                Items = null;
                mFieldTypes = null;
            }
        }
    }
}
