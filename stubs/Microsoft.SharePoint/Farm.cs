// Stand-in for SharePoint 2010's farm administration object model (Microsoft.SharePoint.Administration).
// SharePoint can't run here and no package registry serves it. The farm lives in memory, one per
// process: its web applications (Central Administration and content), their root site collections,
// the deployed solution and its servers are read from appSettings (SPFarm.*), and the feature
// definitions from Feature.xml files below SPFarm.FeaturesFolder. Ids of web applications, sites and
// webs are derived from their urls, so every process that reads the same settings gives the same ids.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone
    {
        Default = 0,
        Intranet = 1,
        Internet = 2,
        Custom = 3,
        Extranet = 4,
    }

    public class SPPersistedObject
    {
        public Guid Id { get; protected set; }
        public string Name { get; set; }

        /// <summary>
        /// Update does nothing in this stub, so changes live only in memory for the process. In
        /// SharePoint, Update writes the object to the configuration database.
        /// </summary>
        public virtual void Update()
        {
        }
    }

    public sealed class SPFarm : SPPersistedObject
    {
        private static SPFarm mLocal;
        internal static readonly object mSync = new object();

        internal readonly List<SPWebApplication> mWebApplications = new List<SPWebApplication>();
        internal readonly List<SPFeatureDefinition> mFeatureDefinitions = new List<SPFeatureDefinition>();
        private string[] mAdministrators;
        private readonly Dictionary<string, int> mUserIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static SPFarm Local
        {
            get
            {
                lock (mSync)
                {
                    if (mLocal == null)
                    {
                        var farm = new SPFarm();
                        farm.Load();
                        mLocal = farm;
                    }
                    return mLocal;
                }
            }
        }

        public IEnumerable<SPService> Services
        {
            // This stub lists only the content and administration web services, while a SharePoint
            // farm reports all of its services. Each call builds a new array, but it holds the
            // same two static instances.
            get { return new SPService[] { SPWebService.ContentService, SPWebService.AdministrationService }; }
        }

        public SPSolutionCollection Solutions { get; private set; }

        private void Load()
        {
            var settings = ConfigurationManager.AppSettings;
            var configurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            if (settings["SPFarm.SolutionId"] == null && File.Exists(configurationFile))
            {
                // Test hosts under Mono don't always hand their domain's config file to
                // ConfigurationManager: read its appSettings directly then.
                settings = new System.Collections.Specialized.NameValueCollection();
                foreach (var setting in XDocument.Load(configurationFile).Descendants("appSettings").Elements("add"))
                {
                    settings[(string)setting.Attribute("key")] = (string)setting.Attribute("value");
                }
            }
            Name = "SharePoint_Config";
            Id = NameGuid("farm");
            var caUrl = settings["SPFarm.CentralAdministrationUrl"];
            if (!string.IsNullOrEmpty(caUrl))
            {
                mWebApplications.Add(new SPWebApplication(caUrl, true));
            }
            foreach (var url in SplitSetting(settings["SPFarm.WebApplicationUrls"]))
            {
                mWebApplications.Add(new SPWebApplication(url, false));
            }

            var solution = new SPSolution
            {
                Id = new Guid(settings["SPFarm.SolutionId"] ?? Guid.Empty.ToString()),
                Name = settings["SPFarm.SolutionName"],
            };
            // The solution is deployed to every web application of the farm, on the servers named.
            solution.DeployedWebApplications = new Collection<SPWebApplication>(mWebApplications.ToList());
            solution.DeployedServers = new Collection<SPServer>(SplitSetting(settings["SPFarm.SolutionServers"]).Select(it => new SPServer { Name = it }).ToList());
            Solutions = new SPSolutionCollection(new[] { solution });

            mAdministrators = SplitSetting(settings["SPFarm.Administrators"]);

            var featuresFolder = settings["SPFarm.FeaturesFolder"];
            if (!string.IsNullOrEmpty(featuresFolder))
            {
                featuresFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, featuresFolder);
                foreach (var file in Directory.GetFiles(featuresFolder, "Feature.xml", SearchOption.AllDirectories))
                {
                    mFeatureDefinitions.Add(SPFeatureDefinition.Load(file));
                }
            }
        }

        /// <summary>
        /// The farm administrators are named in SPFarm.Administrators; the system account is one.
        /// </summary>
        public bool CurrentUserIsAdministrator()
        {
            var loginName = SPUser.CurrentLoginName();
            return loginName == SPUser.mSystemAccount || mAdministrators.Contains(loginName, StringComparer.OrdinalIgnoreCase);
        }

        private static string[] SplitSetting(string value)
        {
            return (value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(it => it.Trim()).ToArray();
        }

        /// <summary>
        /// The same name gives the same id in every process.
        /// </summary>
        internal static Guid NameGuid(string name)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name.ToLowerInvariant())));
            }
        }

        /// <summary>
        /// Users get ids in the order they are first seen; the system account has SharePoint's id.
        /// </summary>
        internal SPUser GetUser(string loginName)
        {
            lock (mSync)
            {
                int id;
                if (!mUserIds.TryGetValue(loginName, out id))
                {
                    id = loginName == SPUser.mSystemAccount ? 1073741823 : mUserIds.Count + 1;
                    mUserIds[loginName] = id;
                }
                return new SPUser(id, loginName);
            }
        }
    }

    public class SPService : SPPersistedObject
    {
    }

    public sealed class SPWebService : SPService
    {
        private readonly bool mIsAdministration;

        private SPWebService(bool isAdministration)
        {
            mIsAdministration = isAdministration;
        }

        public static SPWebService ContentService { get; } = new SPWebService(false);

        public static SPWebService AdministrationService { get; } = new SPWebService(true);

        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection(SPFarm.Local.mWebApplications.Where(it => it.IsAdministrationWebApplication == mIsAdministration)); }
        }

        /// <summary>
        /// The modifications stay on their web applications in memory; the host's own web.config
        /// holds what SharePoint would write there.
        /// </summary>
        public void ApplyWebConfigModifications()
        {
        }
    }

    public sealed class SPWebApplicationCollection : ReadOnlyCollection<SPWebApplication>
    {
        internal SPWebApplicationCollection(IEnumerable<SPWebApplication> webApplications) : base(webApplications.ToList())
        {
        }
    }

    public class SPWebApplication : SPPersistedObject
    {
        private readonly string mUrl;
        internal readonly List<SiteData> mSites = new List<SiteData>();

        internal SPWebApplication(string url, bool isAdministration)
        {
            mUrl = url.TrimEnd('/');
            Id = SPFarm.NameGuid("webapplication:" + mUrl);
            Name = DisplayName = (isAdministration ? "SharePoint Central Administration v4" : "SharePoint - " + new Uri(mUrl).Port);
            IsAdministrationWebApplication = isAdministration;
            WebConfigModifications = new Collection<SPWebConfigModification>();
            Features = new SPFeatureCollection(new FeatureSet(() => this));
            // Every web application has its root site collection.
            mSites.Add(new SiteData(this, mUrl));
        }

        public string DisplayName { get; private set; }
        public bool IsAdministrationWebApplication { get; private set; }
        public Collection<SPWebConfigModification> WebConfigModifications { get; private set; }
        public SPFeatureCollection Features { get; private set; }

        public IEnumerable<SPSite> Sites
        {
            get { return mSites.Select(it => new SPSite(it)).ToArray(); }
        }

        public Uri GetResponseUri(SPUrlZone zone)
        {
            // The zone is ignored in this stub, and every zone gives the web application's one
            // URL. SharePoint returns the URL mapped to the requested zone.
            return new Uri(mUrl);
        }

        public static SPWebApplication Lookup(Uri requestUri)
        {
            return SPFarm.Local.mWebApplications.FirstOrDefault(it => Uri.Compare(new Uri(it.mUrl), requestUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0);
        }
    }

    public static class SPAdministrationWebApplication
    {
        public static SPWebApplication Local
        {
            get { return SPFarm.Local.mWebApplications.First(it => it.IsAdministrationWebApplication); }
        }
    }

    public sealed class SPServer : SPPersistedObject
    {
    }

    public sealed class SPSolution : SPPersistedObject
    {
        public new Guid Id { get { return base.Id; } internal set { base.Id = value; } }
        public Collection<SPWebApplication> DeployedWebApplications { get; internal set; }
        public Collection<SPServer> DeployedServers { get; internal set; }
    }

    public sealed class SPSolutionCollection : ReadOnlyCollection<SPSolution>
    {
        internal SPSolutionCollection(IEnumerable<SPSolution> solutions) : base(solutions.ToList())
        {
        }

        public SPSolution this[Guid id]
        {
            get { return this.FirstOrDefault(it => it.Id == id); }
        }
    }

    public sealed class SPWebConfigModification
    {
        public enum SPWebConfigModificationType
        {
            EnsureChildNode = 0,
            EnsureAttribute = 1,
            EnsureSection = 2,
        }

        public string Name { get; set; }
        public string Owner { get; set; }
        public string Path { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModificationType Type { get; set; }
        public string Value { get; set; }
    }
}

namespace Microsoft.SharePoint
{
    using Microsoft.SharePoint.Administration;

    /// <summary>
    /// A feature read from its Feature.xml (SharePoint's form): id, receiver and the list
    /// templates of its element manifests.
    /// </summary>
    public sealed class SPFeatureDefinition
    {
        private static readonly XNamespace mNs = "http://schemas.microsoft.com/sharepoint/";

        public Guid Id { get; private set; }
        internal string mReceiverTypeName;
        internal readonly List<SPListTemplate> mListTemplates = new List<SPListTemplate>();

        internal static SPFeatureDefinition Load(string file)
        {
            var feature = XDocument.Load(file).Root;
            var definition = new SPFeatureDefinition
            {
                Id = new Guid((string)feature.Attribute("Id")),
            };
            if (feature.Attribute("ReceiverClass") != null)
            {
                definition.mReceiverTypeName = (string)feature.Attribute("ReceiverClass") + ", " + (string)feature.Attribute("ReceiverAssembly");
            }
            foreach (var manifest in feature.Descendants(mNs + "ElementManifest"))
            {
                var elements = XDocument.Load(Path.Combine(Path.GetDirectoryName(file), (string)manifest.Attribute("Location"))).Root;
                foreach (var template in elements.Elements(mNs + "ListTemplate"))
                {
                    definition.mListTemplates.Add(new SPListTemplate
                    {
                        InternalName = (string)template.Attribute("Name"),
                        FeatureId = definition.Id,
                        BaseType = (SPBaseType)((int?)template.Attribute("BaseType") ?? 0),
                        mFields = elements.Descendants(mNs + "Field").Select(it => new SPField((string)it.Attribute("Name"), (string)it.Attribute("DisplayName") ?? (string)it.Attribute("Name"), (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)it.Attribute("Type")), false)).ToArray(),
                    });
                }
            }
            return definition;
        }

        internal SPFeatureReceiver CreateReceiver()
        {
            return mReceiverTypeName == null ? null : (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(mReceiverTypeName, true));
        }
    }

    public class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }

    public sealed class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; internal set; }
    }

    public sealed class SPFeature
    {
        public Guid DefinitionId { get { return Definition.Id; } }
        public SPFeatureDefinition Definition { get; internal set; }
        public object Parent { get; internal set; }
    }

    /// <summary>
    /// The activated features of one web application, site or web.
    /// </summary>
    internal sealed class FeatureSet
    {
        internal readonly List<Guid> mIds = new List<Guid>();
        internal readonly Func<object> mGetParent;

        internal FeatureSet(Func<object> getParent)
        {
            mGetParent = getParent;
        }
    }

    public sealed class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly FeatureSet mSet;

        internal SPFeatureCollection(FeatureSet set)
        {
            mSet = set;
        }

        private SPFeature Create(Guid id)
        {
            return new SPFeature { Definition = SPFarm.Local.mFeatureDefinitions.First(it => it.Id == id), Parent = mSet.mGetParent() };
        }

        /// <summary>
        /// Activates the feature, then runs its receiver as SharePoint does.
        /// </summary>
        public SPFeature Add(Guid featureId)
        {
            if (!SPFarm.Local.mFeatureDefinitions.Any(it => it.Id == featureId))
                throw new SPException("Feature with Id '" + featureId + "' is not installed in this farm, and cannot be added to this scope.");
            lock (SPFarm.mSync)
            {
                if (mSet.mIds.Contains(featureId))
                    throw new SPException("Feature '" + featureId + "' is already activated at this scope.");
                mSet.mIds.Add(featureId);
            }
            var feature = Create(featureId);
            var receiver = feature.Definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureActivated(new SPFeatureReceiverProperties { Feature = feature });
            return feature;
        }

        public void Remove(Guid featureId, bool force)
        {
            // The force argument is ignored in this stub. An exception from FeatureDeactivating
            // propagates before the id is removed, so the feature stays activated, while
            // SharePoint's force removes it anyway.
            if (!mSet.mIds.Contains(featureId))
                throw new SPException("Feature '" + featureId + "' is not activated at this scope.");
            var feature = Create(featureId);
            var receiver = feature.Definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureDeactivating(new SPFeatureReceiverProperties { Feature = feature });
            lock (SPFarm.mSync)
            {
                mSet.mIds.Remove(featureId);
            }
        }

        public IEnumerator<SPFeature> GetEnumerator()
        {
            Guid[] ids;
            lock (SPFarm.mSync)
            {
                ids = mSet.mIds.ToArray();
            }
            return ids.Select(Create).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
