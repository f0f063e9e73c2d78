/*
 * Holds the names, identifiers and fixed values that the rest of the program shares: application
 * names and version, the names and columns of two lists, page and postback parameter names, user
 * messages, feature and product GUIDs, and reserved URL words. Each const is copied into any
 * assembly compiled against it, so changing one means rebuilding those users too. The static
 * read-only values are built once, when the class is first used. Several are derived from others:
 * the template names come from the list prefix and short name, the template GUID strings from
 * mFeatureWebGuid, and the installer key names from mInstallerApplicationIdName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Reflection;

namespace My
{
	public static class Consts
	{
		public const string mApplicationName = @"JalroVan";
		public const string mInstallerApplicationIdName = @"HSU";
		public const string mApplicationShortName = @"HPSU";
		public const string mApplicationTitle = @"FenmeBex Short URL";

		/// <summary>
		/// Joined with mApplicationShortName and each list's postfix with spaces removed, this
		/// gives "LDHPSUProperties" and "LDHPSUReplacedUrls".
		/// </summary>
		private const string mListDefinitionNamePrefix = @"LD";

		public static readonly Version ApplicationVersion =
			new Version(@"1.0.1145.1092");

		public static bool mDebug = false;
		public static readonly Guid mApplicationSolutionId =
			new Guid(@"e154c884-7047-4b21-aa91-6af53bb80e4e");

		/// <summary>
		/// Only these four dialog types have a title here. Reading any other key through the
		/// indexer throws KeyNotFoundException. A duplicate key in this initializer would make
		/// Dictionary.Add throw during static initialization, so every later use of Consts would
		/// fail with TypeInitializationException.
		/// </summary>
		public static readonly Dictionary<ListDialogType, string> mListDialogTitles =
			new Dictionary<ListDialogType, string>
			{
				{ ListDialogType.New, @"New Short URL" },
				{ ListDialogType.Edit, @"Edit Short URL" },
				{ ListDialogType.Disp, @"Display Short URL" },
				{ ListDialogType.Error, @"Error" },
			};

		public static class ListProperties
		{
			private const string mPostFix = @"Properties";

			/// <summary>
			/// Evaluates to "FenmeBex Short URL Properties". The path keeps the spaces, so encode
			/// it when it is built into a URL.
			/// </summary>
			public const string mTitle = mApplicationTitle + @" " + mPostFix;
			public const string mPath = @"/Lists/" + mTitle;

			public const string mColumnKey = @"key";
			public const string mColumnValue = @"value";

			public const string mValueActivatedApplicationVersion = @"activatedApplicationVersion";
			public const string mValueUrlReplacement = @"urlReplacement";
			public const string mValueLicenses = @"licenses";
			public const string mValueInstalledTime = @"installedTime";
			public const string mValueConsiderTheClicks = @"considerTheClicks";

			/// <summary>
			/// "LD" + "HPSU" + "Properties" gives "LDHPSUProperties". The Replace call has no
			/// effect here because this postfix has no spaces.
			/// </summary>
			public static readonly string mTemplateName = mListDefinitionNamePrefix + mApplicationShortName + mPostFix.Replace(@" ", string.Empty);
			/// <summary>
			/// The same text as ListReplacedUrls.mTemplateGuidString, since both read
			/// mListsTemplatesGuidString.
			/// </summary>
			public static readonly string mTemplateGuidString = mListsTemplatesGuidString;
		}

		public static class ListReplacedUrls
		{
			private const string mPostFix = @"Replaced Urls";

			/// <summary>
			/// Evaluates to "FenmeBex Short URL Replaced Urls". Changing mApplicationTitle renames
			/// both lists and their paths.
			/// </summary>
			public const string mTitle = mApplicationTitle + @" " + mPostFix;
			public const string mPath = @"/Lists/" + mTitle;

			public const string mColumnShortUrlNameTitle = @"Title";

			public const string mColumnShortUrlNameLinkTitle = @"LinkTitle";

			public const string mColumnUrlToReplace = @"urlToReplace";

			public const string mColumnUrlToReplaceListGuid = @"urlToReplaceListGuid";

			public const string mColumnUrlToReplaceListItemId = @"urlToReplaceListItemId";

			public const string mColumnShortUrlName = @"shortUrlName";

			public const string mColumnDescription = @"description";

			public const string mColumnAuthorText = @"authorText";

			public const string mColumnClicksCount = @"clicksCount";

			public const string mDisplayNameColumnShortUrl = @"Short Url Name";

			public static readonly string mTemplateGuidString = mListsTemplatesGuidString;
			/// <summary>
			/// Replace turns "Replaced Urls" into "ReplacedUrls", so the name is
			/// "LDHPSUReplacedUrls".
			/// </summary>
			public static readonly string mTemplateName = mListDefinitionNamePrefix + mApplicationShortName + mPostFix.Replace(@" ", string.Empty);
		}

		public const string mSenderRibbon = @"Ribbon";
		public const string mSenderPage = @"__Page";

		/// <summary>
		/// These are the hidden form fields that ASP.NET WebForms fills on a postback: the control
		/// that raised it and that control's argument.
		/// </summary>
		public const string mPostBackEventTarget = @"__EVENTTARGET";
		public const string mPostBackEventArgument = @"__EVENTARGUMENT";

		/// <summary>
		/// These are SharePoint's internal field names. "Author" and "Editor" are the internal
		/// names of the Created By and Modified By columns, not their display names.
		/// </summary>
		public const string mListColumnId = @"ID";
		public const string mListColumnTitle = @"Title";
		public const string mListColumnLinkTitle = @"LinkTitle";
		public const string mListColumnItemCreated = @"Created";
		public const string mListColumnItemModified = @"Modified";
		public const string mListColumnItemCreatedBy = @"Author";
		public const string mListColumnItemModifiedBy = @"Editor";

		public static class PageParametersNames
		{
			public const string mStaticVariablesGuid = @"StaticVariablesGuid";
			public const string mMenuParamAction = @"HPSUCustomAction";
			public const string mMenuParamListGuid = @"ListId";
			public const string mMenuParamListItemId = @"ItemId";
			public const string mMenuParamSourceUrl = @"Source";
			public const string mListItemPopUpListItemId = @"ID";
			public const string mListItemPopUpIsDialogMode = @"IsDlg";
			public const string mListItemUrl = @"URL";
			public const string mCustomListItemUrl = @"CustomListItemURL";
		}

		public const string mLogOSApplicationName = @"Application";

		/// <summary>
		/// Query parameters the ShortBrunner pages carry on to the page they redirect to.
		/// </summary>
		public const string mPageQueryNameJalroVanMode = @"JalroVanMode";
		public const string mPageQueryNameJalroVanId = @"JalroVanId";

		/// <summary>
		/// The maximal number of Short URLs while the farm settings set none.
		/// </summary>
		public const int mShortUrlsMaximalDefault = 100;

		public static class Descriptions
		{
			public const string mLicensesInstalled = @"All licenses installed.";
			/// <summary>
			/// This is a composite format string. The remaining day count is put in place of {0},
			/// so 5 gives "Trial period. 5 days remained."
			/// </summary>
			public const string mLicensesTrial = @"Trial period. {0} days remained.";
			public const string mLicensesTrialExpired = @"Trial period expired.";
			public const string mErrorUnknown = @"Unknown error.";
			public const string mErrorAccessToCentralAdministration = @"Can't access to Central Administration site. Check application pool security settings and alternate access mapping for Central Administration site.";
			public const string mErrorIncorrectUrl = @"Incorrect url.";
			public const string mErrorShortUrlNameIncorrect = @"Only letters or digits allowed.";
			public const string mErrorAlreadyExisted = @"This name already existed.";
			public const string mErrorUrlReplacementSettings = @"Url replacement settings not set.";
		}

		/// <summary>
		/// The string is built again on each read. It uses Guid's default "D" format: lowercase hex
		/// with hyphens and no braces, here "6b4d510a-6cba-4cd5-8d3b-58befe63c73e".
		/// </summary>
		public static string mListsTemplatesGuidString { get { return mFeatureWebGuid.ToString(); } }

		/// <summary>
		/// SharePoint 2010 carries the major version number 14, so these two values describe the
		/// same release.
		/// </summary>
		public static readonly int SharepointVersionYear = 2010;
		public static readonly double SharepointVersionNumber = 14;

		/// <summary>
		/// ORs every defined BindingFlags value together, so the result has every flag bit set.
		/// That includes IgnoreCase and DeclaredOnly, so lookups that use it ignore case and return
		/// only members declared on the type itself, not inherited ones.
		/// </summary>
		public static readonly BindingFlags mBindingFlagsAll = Enum.GetValues(typeof(BindingFlags))
			.Cast<BindingFlags>().Aggregate((it1, it2) => it1 | it2);

		public static readonly byte[] mKey = new byte[32];

		public static readonly byte[] mVector = new byte[16];

		public static readonly string[] mWorkflowParamTypesExtended = new[]
		{
			@"UserMulti",
			@"URL",
			@"HybridUser",
		};

		/// <summary>
		/// Keys are parsed GUIDs, so the upper-case hex text has no effect on lookups. As with the
		/// dialog titles, a repeated GUID here would throw during static initialization.
		/// </summary>
		public static readonly Dictionary<Guid, string> mSharepointProductsNamesByCodes = new Dictionary<Guid, string>
		{
			{ new Guid(@"BEED1F75-C398-4447-AEF1-E66E1F0DF91E"), "SharePoint Foundation 2010" },
			{ new Guid(@"1328E89E-7EC8-4F7E-809E-7E945796E511"), "Search Server Express 2010" },
			{ new Guid(@"B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0"), "SharePoint Server 2010 Standard Trial" },
			{ new Guid(@"3FDFBCC8-B3E4-4482-91FA-122C6432805C"), "SharePoint Server 2010 Standard" },
			{ new Guid(@"88BED06D-8C6B-4E62-AB01-546D6005FE97"), "SharePoint Server 2010 Enterprise Trial" },
			{ new Guid(@"D5595F62-449B-4061-B0B2-0CBAD410BB51"), "SharePoint Server 2010 Enterprise" },
			{ new Guid(@"BC4C1C97-9013-4033-A0DD-9DC9E6D6C887"), "Search Server 2010 Trial" },
			{ new Guid(@"08460AA2-A176-442C-BDCA-26928704D80B"), "Search Server 2010" },
			{ new Guid(@"84902853-59F6-4B20-BC7C-DE4F419FEFAD"), "Project Server 2010 Trial" },
			{ new Guid(@"ED21638F-97FF-4A65-AD9B-6889B93065E2"), "Project Server 2010" },
			{ new Guid(@"926E4E17-087B-47D1-8BD7-91A394BC6196"), "Office Web Companions 2010" },

			{ new Guid(@"35466B1A-B17B-4DFB-A703-F74E2A1F5F5E"), "Project Server 2013" },
			{ new Guid(@"BC7BAF08-4D97-462C-8411-341052402E71"), "Project Server 2013 Preview" },
			{ new Guid(@"C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C"), "SharePoint Server 2013" },
			{ new Guid(@"CBF97833-C73A-4BAF-9ED3-D47B3CFF51BE"), "SharePoint Server 2013 Preview" },
			{ new Guid(@"B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9"), "SharePoint Server 2013 Enterprise" },
			{ new Guid(@"298A586A-E3C1-42F0-AFE0-4BCFDC2E7CD0"), "SharePoint Server 2013 Enterprise Preview" },

			{ new Guid(@"D6B57A0D-AE69-4A3E-B031-1F993EE52EDC"), "Microsoft Office Web Apps Server 2013" },

			{ new Guid(@"9FF54EBC-8C12-47D7-854F-3865D4BE8118"), "SharePoint Foundation 2013" },
			{ new Guid(@"CCD2BE5B-DCB6-4FBE-8087-3E5C82244473"), "SharePoint Foundation 2013 Preview" },
		};

		/// <summary>
		/// These strings must match values in mSharepointProductsNamesByCodes character for
		/// character to be found by product name.
		/// </summary>
		public static readonly string[] mSharepointProductsNamesAdvancedWorkflowInitiationDataXml = new[]
		{
			"SharePoint Server 2010 Enterprise",
			"SharePoint Server 2010 Enterprise Trial",

			"SharePoint Foundation 2013",
			"SharePoint Foundation 2013 Preview",
		};

		/// <summary>
		/// Evaluates to "fenmebex_installer_removedata_HSU". The installer reads and writes this
		/// exact name, so changing mInstallerApplicationIdName changes the key.
		/// </summary>
		public static readonly string mInstallerFullRemovingKeyName = @"fenmebex_installer_removedata_" + mInstallerApplicationIdName;
		/// <summary>
		/// This value is fixed text and, unlike the key names, does not depend on
		/// mInstallerApplicationIdName.
		/// </summary>
		public static readonly string mInstallerFullRemovingKeyValue = @"Remove";

		/// <summary>
		/// Evaluates to "fenmebex_installer_action_HSU".
		/// </summary>
		public static readonly string mInstallerActionKeyName = @"fenmebex_installer_action_" + mInstallerApplicationIdName;

		/// <summary>
		/// This field is static but not read-only, so any code can replace it at run time.
		/// </summary>
		public static Version mListCompatibleVersion = new Version(@"1.0.475.940");

		/// <summary>
		/// Full assembly string includes Name, Version, Culture and PublicKeyToken.
		/// </summary>
		public static string mAssemblyFullName { get { return Assembly.GetExecutingAssembly()?.FullName; } }

		public static readonly Guid mFeatureWebApplicationGuid = new Guid(@"b45a1f1d-ede4-4b2a-bff8-fe7ea999c010");
		public static readonly Guid mFeatureSiteGuid = new Guid(@"e4f6c7af-906a-4c7b-94a7-a5e0cbb925f3");
		public static readonly Guid mFeatureWebGuid = new Guid(@"6b4d510a-6cba-4cd5-8d3b-58befe63c73e");

		/// <summary>
		/// Each word is paired with its UrlPathEncode form, the pairs are flattened and
		/// de-duplicated, and then every entry is lowercased. Words without spaces encode to
		/// themselves, so Distinct drops the copy. "Shared Documents" gives both "shared documents"
		/// and "shared%20documents", and "Style Library" does the same, which leaves 17 entries.
		/// Distinct runs before ToLower, so two words that differ only in case would both stay. A
		/// candidate must be lowercased before it is compared with this array.
		/// </summary>
		public static readonly string[] mShortUrlPrefixWrongWords = new[]
		{
			@"_layouts",
			@"_admin",
			@"_images",
			@"_catalogs",
			@"_cts",
			@"_private",
			@"_themes",
			@"images",
			@"Lists",
			@"m",
			@"Shared Documents",
			@"SiteAssets",
			@"SitePages",
			@"Style Library",
			@"Workflows",
		}
		.Select(it => new[] { it, HttpUtility.UrlPathEncode(it) })
		.SelectMany(it => it).Distinct().Select(it => it.ToLower()).ToArray();
	}
}
