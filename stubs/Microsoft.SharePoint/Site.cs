// Stand-in for SharePoint 2010's site object model: site collections, webs, users, the request
// context and elevation. SPSite and SPWeb are handles over the in-memory farm, so opening the same
// site twice gives two handles on the same data, as SharePoint's objects share one database.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    internal sealed class SiteData
    {
        internal readonly Guid mId;
        internal readonly string mUrl;
        internal readonly SPWebApplication mWebApplication;
        internal readonly WebData mRootWeb;
        internal readonly FeatureSet mFeatures;

        internal SiteData(SPWebApplication webApplication, string url)
        {
            mWebApplication = webApplication;
            mUrl = url;
            mId = SPFarm.NameGuid("site:" + url);
            mFeatures = new FeatureSet(() => new SPSite(this));
            mRootWeb = new WebData(this, url);
        }
    }

    internal sealed class WebData
    {
        internal readonly Guid mId;
        internal readonly SiteData mSite;
        internal readonly string mUrl;
        internal readonly List<SPList> mLists = new List<SPList>();
        internal readonly List<SPUserCustomAction> mUserCustomActions = new List<SPUserCustomAction>();
        internal readonly SPPropertyBag mProperties = new SPPropertyBag();
        internal readonly FeatureSet mFeatures;

        internal WebData(SiteData site, string url)
        {
            mSite = site;
            mUrl = url;
            mId = SPFarm.NameGuid("web:" + url);
            mFeatures = new FeatureSet(() => new SPSite(site).OpenWeb(mId));
        }

        internal string ServerRelativeUrl { get { return new Uri(mUrl).AbsolutePath; } }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message)
        {
        }
    }

    public sealed class SPUserToken
    {
        internal string mLoginName;
    }

    public sealed class SPUser
    {
        internal const string mSystemAccount = @"SHAREPOINT\system";

        internal SPUser(int id, string loginName)
        {
            ID = id;
            Name = loginName;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// The user code runs as now: the system account while elevated, else the request's
        /// authenticated user (none when anonymous), else the process's user.
        /// </summary>
        internal static string CurrentLoginName()
        {
            if (SPSecurity.mElevated)
                return mSystemAccount;
            var httpContext = HttpContext.Current;
            if (httpContext == null)
                return Environment.UserDomainName + @"\" + Environment.UserName;
            var name = httpContext.User != null && httpContext.User.Identity != null ? httpContext.User.Identity.Name : null;
            if (string.IsNullOrEmpty(name))
                name = httpContext.Request.ServerVariables["REMOTE_USER"];
            return string.IsNullOrEmpty(name) ? null : name;
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        [ThreadStatic]
        internal static bool mElevated;

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            var previous = mElevated;
            mElevated = true;
            try
            {
                secureCode();
            }
            finally
            {
                mElevated = previous;
            }
        }
    }

    /// <summary>
    /// The site and web of the current request, found by its url.
    /// </summary>
    public sealed class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        public static SPContext Current
        {
            get
            {
                var httpContext = HttpContext.Current;
                if (httpContext == null)
                    return null;
                var context = httpContext.Items[typeof(SPContext)] as SPContext;
                if (context == null)
                {
                    var site = new SPSite(httpContext.Request.Url.AbsoluteUri);
                    context = new SPContext { Site = site, Web = site.OpenWeb() };
                    httpContext.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }
    }

    public sealed class SPSite : IDisposable
    {
        internal readonly SiteData mData;
        private readonly string mLoginName;

        internal SPSite(SiteData data) : this(data, SPUser.CurrentLoginName())
        {
        }

        private SPSite(SiteData data, string loginName)
        {
            mData = data;
            mLoginName = loginName;
        }

        /// <summary>
        /// The site collection whose url the given one starts with; the longest wins.
        /// </summary>
        public SPSite(string requestUrl) : this(FindByUrl(requestUrl))
        {
        }

        public SPSite(Guid id) : this(FindById(id))
        {
        }

        public SPSite(Guid id, SPUserToken userToken) : this(FindById(id), userToken.mLoginName)
        {
        }

        private static IEnumerable<SiteData> AllSites
        {
            get { return SPFarm.Local.mWebApplications.SelectMany(it => it.mSites); }
        }

        private static SiteData FindByUrl(string url)
        {
            var lower = url.ToLowerInvariant();
            var site = AllSites.Where(it => lower == it.mUrl.ToLowerInvariant() || lower.StartsWith(it.mUrl.ToLowerInvariant() + "/") || lower.StartsWith(it.mUrl.ToLowerInvariant() + "?"))
                .OrderByDescending(it => it.mUrl.Length).FirstOrDefault();
            if (site == null)
                throw new System.IO.FileNotFoundException("The Web application at " + url + " could not be found.");
            return site;
        }

        private static SiteData FindById(Guid id)
        {
            var site = AllSites.FirstOrDefault(it => it.mId == id);
            if (site == null)
                throw new System.IO.FileNotFoundException("The site with the id " + id + " could not be found.");
            return site;
        }

        public Guid ID { get { return mData.mId; } }
        public string Url { get { return mData.mUrl; } }
        public string ServerRelativeUrl { get { return new Uri(mData.mUrl).AbsolutePath; } }
        public SPWebApplication WebApplication { get { return mData.mWebApplication; } }
        public SPFeatureCollection Features { get { return new SPFeatureCollection(mData.mFeatures); } }
        public SPWeb RootWeb { get { return new SPWeb(this, mData.mRootWeb); } }
        /// <summary>
        /// Only the root web is listed here, unlike SharePoint, where AllWebs holds every web of
        /// the site collection, so OpenWeb(Guid) finds no subweb.
        /// </summary>
        public SPWebCollection AllWebs { get { return new SPWebCollection(new[] { RootWeb }); } }
        public SPWorkflowManager WorkflowManager { get { return new SPWorkflowManager(); } }

        internal SPUser User { get { return mLoginName == null ? null : SPFarm.Local.GetUser(mLoginName); } }

        /// <summary>
        /// This stub always gives the root web, whatever url the site was opened with, unlike
        /// SharePoint, which opens the web that the constructor's url points to.
        /// </summary>
        public SPWeb OpenWeb()
        {
            return RootWeb;
        }

        public SPWeb OpenWeb(Guid webId)
        {
            var web = AllWebs[webId];
            if (web == null)
                throw new System.IO.FileNotFoundException("There is no web with the id " + webId + " in " + Url + ".");
            return web;
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike SharePoint, where disposing an SPSite releases
        /// the unmanaged resources behind it.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly SPWeb[] mWebs;

        internal SPWebCollection(SPWeb[] webs)
        {
            mWebs = webs;
        }

        public SPWeb this[Guid id]
        {
            get { return mWebs.FirstOrDefault(it => it.ID == id); }
        }

        public IEnumerator<SPWeb> GetEnumerator()
        {
            return ((IEnumerable<SPWeb>)mWebs).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return mWebs.GetEnumerator();
        }
    }

    public sealed class SPWeb : IDisposable
    {
        internal readonly WebData mData;
        private readonly SPSite mSite;

        internal SPWeb(SPSite site, WebData data)
        {
            mSite = site;
            mData = data;
        }

        public Guid ID { get { return mData.mId; } }
        public string Url { get { return mData.mUrl; } }
        public string ServerRelativeUrl { get { return mData.ServerRelativeUrl; } }
        public SPSite Site { get { return mSite; } }
        public bool AllowUnsafeUpdates { get; set; }
        public SPUser CurrentUser { get { return mSite.User; } }
        public SPPropertyBag Properties { get { return mData.mProperties; } }
        public SPFeatureCollection Features { get { return new SPFeatureCollection(mData.mFeatures); } }
        public SPListCollection Lists { get { return new SPListCollection(this); } }
        public SPUserCustomActionCollection UserCustomActions { get { return new SPUserCustomActionCollection(mData); } }
        public SPRegionalSettings RegionalSettings { get { return new SPRegionalSettings(); } }
        public SPWorkflowAssociationCollection WorkflowAssociations { get { return new SPWorkflowAssociationCollection(); } }
        public SPWorkflowCollection Workflows { get { return new SPWorkflowCollection(); } }

        /// <summary>
        /// The list templates of the features activated on this web and its site.
        /// </summary>
        public IEnumerable<SPListTemplate> ListTemplates
        {
            get
            {
                Guid[] ids;
                lock (SPFarm.mSync)
                {
                    ids = mData.mFeatures.mIds.Concat(mData.mSite.mFeatures.mIds).ToArray();
                }
                return SPFarm.Local.mFeatureDefinitions.Where(it => ids.Contains(it.Id)).SelectMany(it => it.mListTemplates).ToArray();
            }
        }

        /// <summary>
        /// The stand-in keeps no files, so every folder reads as not existing.
        /// </summary>
        public SPFolder GetFolder(string strUrl)
        {
            return new SPFolder();
        }

        public SPList GetList(string strUrl)
        {
            var list = Lists.FirstOrDefault(it => string.Equals(it.RootFolderUrl, strUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (list == null)
                throw new System.IO.FileNotFoundException("There is no list at " + strUrl + ".");
            return list;
        }

        /// <summary>
        /// Update does nothing in this stub, unlike SharePoint, where it writes the web's changed
        /// properties to the database.
        /// </summary>
        public void Update()
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class SPPropertyBag : StringDictionary
    {
        /// <summary>
        /// Nothing is saved here: the bag is shared live by every handle on the web, while
        /// SharePoint writes it to the database only on Update.
        /// </summary>
        public void Update()
        {
        }
    }

    public sealed class SPRegionalSettings
    {
        /// <summary>
        /// The locale comes from the thread's current culture here, not from the web's regional
        /// settings as in SharePoint.
        /// </summary>
        public uint LocaleId { get { return (uint)CultureInfo.CurrentCulture.LCID; } }
        public SPTimeZone TimeZone { get { return new SPTimeZone(); } }
    }

    public sealed class SPTimeZone
    {
        /// <summary>
        /// The conversion uses the machine's time zone here, not the web's regional time zone as in
        /// SharePoint.
        /// </summary>
        public DateTime UTCToLocalTime(DateTime date)
        {
            return date.ToLocalTime();
        }
    }

    public enum SPUserCustomActionRegistrationType
    {
        None = 0,
        List = 1,
        ContentType = 2,
        ProgId = 3,
        FileType = 4,
    }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        FullMask = ulong.MaxValue,
    }

    /// <summary>
    /// A menu entry of a web; it is part of the web from its first Update until Delete.
    /// </summary>
    public sealed class SPUserCustomAction
    {
        private readonly WebData mWeb;

        internal SPUserCustomAction(WebData web)
        {
            mWeb = web;
        }

        public string CommandUIExtension { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public string ImageUrl { get; set; }
        public string Location { get; set; }
        public string Name { get; set; }
        public string RegistrationId { get; set; }
        public SPUserCustomActionRegistrationType RegistrationType { get; set; }
        public SPBasePermissions Rights { get; set; }
        public string ScriptBlock { get; set; }
        public string ScriptSrc { get; set; }
        public int Sequence { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }

        public void Update()
        {
            lock (SPFarm.mSync)
            {
                if (!mWeb.mUserCustomActions.Contains(this))
                    mWeb.mUserCustomActions.Add(this);
            }
        }

        public void Delete()
        {
            lock (SPFarm.mSync)
            {
                mWeb.mUserCustomActions.Remove(this);
            }
        }
    }

    public sealed class SPUserCustomActionCollection : IEnumerable<SPUserCustomAction>
    {
        private readonly WebData mWeb;

        internal SPUserCustomActionCollection(WebData web)
        {
            mWeb = web;
        }

        public SPUserCustomAction Add()
        {
            return new SPUserCustomAction(mWeb);
        }

        public IEnumerator<SPUserCustomAction> GetEnumerator()
        {
            lock (SPFarm.mSync)
            {
                return mWeb.mUserCustomActions.ToList().GetEnumerator();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
