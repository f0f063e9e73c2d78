/*
 * Drives a SharePoint dialog that creates, edits or displays one short-URL record kept in a list
 * on the Central Administration site. Page_Load works out the dialog mode from the request, then
 * checks in order the access to Central Administration, the replacement settings, the target list
 * and the record, and on the first request fills the controls. The target address is either typed
 * in or taken from one of the forms of a list item, and that choice decides which table rows show.
 * btnSave_Click validates the input, generates a name if needed, adds or updates the record, then
 * redirects to the display form. Values that must survive postbacks and the cached remote lookups
 * live on a stored instance that mStaticVariables returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;
using System.Web;
using JalroVan.RefRemoteCaller;

namespace JalroVan.ControlTemplates.JalroVan
{
    public partial class UserControlNewEditUrlReplace : UserControl
    {
        #region Static Variables Set

        // persist values in ViewState thru postbacks
        private static My.AspStaticVariablesManager<UserControlNewEditUrlReplace> mStaticVariablesManager = new My.AspStaticVariablesManager<UserControlNewEditUrlReplace>();

        /// <summary>
        /// Returns the instance registered for this view state by SetVariables on the first
        /// request, so every m-property below reads and writes that instance's Int_ fields rather
        /// than this object's own.
        /// </summary>
        private UserControlNewEditUrlReplace mStaticVariables
        {
            get
            {
                return mStaticVariablesManager.GetVariables(ViewState);
            }
        }

        #endregion


        #region Variables Set

        /// <summary>
        /// Current mode of the dialog: New, Edit, Disp or Error.
        /// </summary>
        private My.ListDialogType Int_ListDialogType;

        /// <summary>
        /// Id of the short-URL record in the remote list, taken from the request on every load.
        /// </summary>
        private int Int_ListItemId;

        /// <summary>
        /// Guid and id of the list item whose form is the target, when the target comes from a list
        /// item; null otherwise.
        /// </summary>
        private Guid? Int_UrlToReplaceListGuid;
        private int? Int_UrlToReplaceListItemId;


        /// <summary>
        /// True when the target is chosen from a list item's forms rather than typed in.
        /// </summary>
        private bool Int_IsUrlFromListItem;


        /// <summary>
        /// Each factory gives a dropdown title and a form address for a list item. The direct link
        /// yields a null address outside document libraries and is filtered out. For item 5 the
        /// display entry ends in "?ID=5".
        /// </summary>
        public static readonly Func<SPWeb, SPList, SPListItem, My.ValuesGroup<string, string>>[] mListItemForms =
        {
            (spWeb, spList, spListItem) => new My.ValuesGroup<string, string>
            {
                mVal1 = "Direct link to " + (spListItem.Folder == null ? "document" : "folder"),
                mVal2 = spList.BaseType == SPBaseType.DocumentLibrary ?
                    My.Shared.GetWebAbsoluteUrl(spWeb) + "/" + spListItem.Url :
                    null,
            },
            (spWeb, spList, spListItem) => new My.ValuesGroup<string, string>
            {
                mVal1 = "Display form",
                mVal2 = My.Shared.GetServerUrl(spWeb.Site) + spList.DefaultDisplayFormUrl +
                    "?ID=" + spListItem.ID,
            },
            (spWeb, spList, spListItem) => new My.ValuesGroup<string, string>
            {
                mVal1 = "Edit form",
                mVal2 = My.Shared.GetServerUrl(spWeb.Site) + spList.DefaultEditFormUrl +
                    "?ID=" + spListItem.ID,
            },
        };

        /// <summary>
        /// Each IsChecked flag marks that its paired value was already computed, so a false or null
        /// result is cached as well and not fetched again on later postbacks.
        /// </summary>
        private bool Int_HasAccessToCentralAdministration_IsChecked;

        private bool Int_HasAccessToCentralAdministration;


        private bool Int_SettingsUrlReplacement_IsChecked;

        /// <summary>
        /// Web application, site and replacement setting string, or null when the settings can't be
        /// read.
        /// </summary>
        private My.ValuesGroup<SPWebApplication, SPSite, string> Int_SettingsUrlReplacement;


        private bool Int_SPSList_IsChecked;

        /// <summary>
        /// Remote list that holds the short-URL records, or null when no list has the expected
        /// name.
        /// </summary>
        private My.SPSList Int_SPSList;


        private bool Int_SPSListItem_IsChecked;

        /// <summary>
        /// Remote record whose ID equals mListItemId, or null.
        /// </summary>
        private My.SPSListItem Int_SPSListItem;

        #endregion


        #region Properties


        private static SPFarm mSPFarm
        {
            get
            {
                return SPFarm.Local;
            }
        }

        private static SPSite mSPSiteCurrent
        {
            get
            {
                return SPContext.Current.Site;
            }
        }
        private static SPWeb mSPWebCurrent
        {
            get
            {
                return SPContext.Current.Web;
            }
        }

        /// <summary>
        /// May be null, which HasAccessToCentralAdministration treats as no access.
        /// </summary>
        private static My.SPSServiceInfo mServiceInfoCentralAdministration
        {
            get
            {
                return My.Shared.GetServiceInfoCentralAdministration();
            }
        }


        private My.ListDialogType mListDialogType
        {
            get
            {
                return mStaticVariables.Int_ListDialogType;
            }
            set
            {
                // The value is stored first, then the layout is switched to match it; the row
                // setters also read mIsUrlFromListItem, so that flag must be set before this runs.
                mStaticVariables.Int_ListDialogType = value;

                switch (value)
                {
                    case My.ListDialogType.Disp:
                        tblMain.Visible = true;
                        // Display mode: the inner assignment shows the display rows and its
                        // negation hides the edit rows.
                        mRowsEditNewVisible = !(mRowsDispVisible = true);
                        btnSave.Visible = false;
                        hidBtnCancelText.Value = "Close";
                        break;
                    case My.ListDialogType.New:
                    case My.ListDialogType.Edit:
                        tblMain.Visible = true;
                        // New and Edit show the edit rows, hide the display rows and show the save
                        // button.
                        mRowsEditNewVisible = !(mRowsDispVisible = false);
                        btnSave.Visible = true;
                        hidBtnCancelText.Value = "Cancel";
                        break;
                    case My.ListDialogType.Error:
                        tblMain.Visible = false;
                        // Error mode hides the whole table and both row groups, leaving only the
                        // warning and a Close button.
                        mRowsEditNewVisible = (mRowsDispVisible = false);
                        btnSave.Visible = false;
                        hidBtnCancelText.Value = "Close";
                        break;
                }
            }
        }

        private int mListItemId
        {
            get
            {
                return mStaticVariables.Int_ListItemId;
            }
            set
            {
                mStaticVariables.Int_ListItemId = value;
            }
        }

        private Guid? mUrlToReplaceListGuid
        {
            get
            {
                return mStaticVariables.Int_UrlToReplaceListGuid;
            }
            set
            {
                mStaticVariables.Int_UrlToReplaceListGuid = value;
            }
        }

        private int? mUrlToReplaceListItemId
        {
            get
            {
                return mStaticVariables.Int_UrlToReplaceListItemId;
            }
            set
            {
                mStaticVariables.Int_UrlToReplaceListItemId = value;
            }
        }



        private bool mIsUrlFromListItem
        {
            get
            {
                return mStaticVariables.Int_IsUrlFromListItem;
            }
            set
            {
                // The flag is stored before the item is resolved, so the fallback below can still
                // clear it.
                mStaticVariables.Int_IsUrlFromListItem = value;

                if (value)
                {
                    SPList spList;
                    SPListItem spListItem;

                    // The stored guid and id are passed as text, so TryGetListAndItem resolves
                    // them by guid and numeric id first.
                    if (TryGetListAndItem(My.Shared.ToString(mUrlToReplaceListGuid), My.Shared.ToString(mUrlToReplaceListItemId),
                        out spList, out spListItem))
                    {
                        cmbListItemForm.Items.Clear();
                        // Builds one dropdown entry per form with a non-empty address; the value
                        // is path-encoded.
                        cmbListItemForm.Items.AddRange(mListItemForms
                            .Select(it => it(mSPWebCurrent, spList, spListItem))
                            .Select(it => new { dropDownListItemTitle = it.mVal1, url = it.mVal2 })
                            .Where(it => !string.IsNullOrEmpty(it.url))
                            .Select(it => new ListItem { Text = it.dropDownListItemTitle, Value = HttpUtility.UrlPathEncode(it.url) })
                            .ToArray());
                        // Syncs the labels and the target text with the first entry after the
                        // refill.
                        cmbListItemForm_SelectedIndexChanged(null, null);
                    }
                    else
                    {
                        // When the list or item can't be resolved, this recursive call takes the
                        // false branch and clears the stored guid and id.
                        mIsUrlFromListItem = false;
                    }
                }
                else
                {
                    mUrlToReplaceListGuid = null;
                    mUrlToReplaceListItemId = null;
                }
            }
        }

        /// <summary>
        /// Resolves the list by guid, else by title, and the item by numeric id, else by title. For
        /// "42" the item with ID 42 is looked up; for "Report" the parse fails, -1 is tried, then
        /// the first item titled "Report". Empty input returns false with both outputs null; a
        /// found list with a missing item returns false but leaves spList set.
        /// </summary>
        public static bool TryGetListAndItem(string urlToReplaceListTitleOrGuid, string urlToReplaceListItemTitleOrId,
            out SPList spList, out SPListItem spListItem)
        {
            spList = null;
            spListItem = null;

            if (string.IsNullOrEmpty(urlToReplaceListTitleOrGuid) || string.IsNullOrEmpty(urlToReplaceListItemTitleOrId))
            {
                return false;
            }

            // A value that isn't a guid becomes Guid.Empty here, so the title lookup below gets
            // its turn.
            spList = My.Shared.GetList(mSPWebCurrent, My.Shared.TryParse<Guid>(urlToReplaceListTitleOrGuid) ?? Guid.Empty);
            if (spList == null)
            {
                spList = My.Shared.GetList(mSPWebCurrent, My.Shared.ToString(urlToReplaceListTitleOrGuid));
            }
            if (spList == null)
            {
                return false;
            }

            spListItem = My.Shared.GetListItem(spList, My.Shared.TryParse<int>(urlToReplaceListItemTitleOrId) ?? -1);
            if (spListItem == null)
            {
                string listItemTitle = My.Shared.ToString(urlToReplaceListItemTitleOrId);
                spListItem = My.Shared.GetListItem(spList, new Func<SPListItem, bool>(it => it.Title == listItemTitle));
            }
            if (spListItem == null)
            {
                return false;
            }

            return true;
        }


        private bool HasAccessToCentralAdministration
        {
            get
            {
                if (!mStaticVariables.Int_HasAccessToCentralAdministration_IsChecked)
                {
                    // Without service info this is false; otherwise access means the remote
                    // CheckAccess call yields a non-null web service instance.
                    Int_HasAccessToCentralAdministration = mServiceInfoCentralAdministration == null ? false :
                    My.Shared.GetWebServiceInstance<RemoteCaller>(new My.SPSServiceInfo(mServiceInfoCentralAdministration, My.WebServiceReference.RemoteCaller, false),
                        new Action<RemoteCaller>(it => it.CheckAccess())) != null;

                    mStaticVariables.Int_HasAccessToCentralAdministration_IsChecked = true;
                }

                return mStaticVariables.Int_HasAccessToCentralAdministration;
            }
        }

        private My.ValuesGroup<SPWebApplication, SPSite, string> SettingsUrlReplacement
        {
            get
            {
                if (!mStaticVariables.Int_SettingsUrlReplacement_IsChecked)
                {
                    SPWebApplication spWebApp;
                    SPSite spSite;
                    string settingsUrlReplacement;
                    // Reads the replacement settings through the farm and the Central
                    // Administration service; a false result is cached as null.
                    bool result = My.Shared.SettingsUrlReplacementGet(mSPFarm, mServiceInfoCentralAdministration,
                        out spWebApp, out spSite, out settingsUrlReplacement);

                    mStaticVariables.Int_SettingsUrlReplacement = result ? new My.ValuesGroup<SPWebApplication, SPSite, string>
                    {
                        mVal1 = spWebApp,
                        mVal2 = spSite,
                        mVal3 = settingsUrlReplacement,
                    } : null;

                    mStaticVariables.Int_SettingsUrlReplacement_IsChecked = true;
                }

                return mStaticVariables.Int_SettingsUrlReplacement;
            }
        }


        private string ShortUrlText
        {
            get
            {
                // Null when the settings are missing; otherwise the short address is built from
                // the settings site, the setting string and the typed name.
                My.ValuesGroup<SPWebApplication, SPSite, string> settingsUrlReplacement = SettingsUrlReplacement;
                if (settingsUrlReplacement == null)
                {
                    return null;
                }

                return My.Shared.GetShortUrl(settingsUrlReplacement.mVal2,
                    settingsUrlReplacement.mVal3, txtShortUrlName.Text);
            }
        }

        private My.SPSList mSPSList
        {
            get
            {
                if (!mStaticVariables.Int_SPSList_IsChecked)
                {
                    My.SPSWeb spSWeb = new My.SPSWeb(mServiceInfoCentralAdministration);
                    // Looked up by display name on the Central Administration web.
                    mStaticVariables.Int_SPSList = spSWeb.Lists.Where(it => it.Name == "HarePoint Short URL Replaced Urls").FirstOrDefault();

                    mStaticVariables.Int_SPSList_IsChecked = true;
                }

                return mStaticVariables.Int_SPSList;
            }
        }

        private My.SPSListItem mSPSListItem
        {
            get
            {
                if (!mStaticVariables.Int_SPSListItem_IsChecked)
                {
                    // Needs mSPSList to be non-null; Page_Load checks the list before this is
                    // first read.
                    mStaticVariables.Int_SPSListItem = mSPSList.Items.Where(it => it.ID == mListItemId).FirstOrDefault();

                    mStaticVariables.Int_SPSListItem_IsChecked = true;
                }

                return mStaticVariables.Int_SPSListItem;
            }
        }
        /// <summary>
        /// Names of all other records, so an edited record does not clash with its own name. Not
        /// cached: each read queries the list again.
        /// </summary>
        private string[] mExistedShortUrlNames
        {
            get
            {
                return
                    mSPSList.Items
                    .Where(it => it.ID != mListItemId)
                    .Select(it => My.Shared.ToString(it["shortUrlName"]))
                    .ToArray();
            }
        }

        private bool mRowsEditNewVisible
        {
            get
            {
                return tblRowNewEdit1.Visible;
            }
            set
            {
                // The typed-address row and the list-item form row are exclusive, chosen by
                // mIsUrlFromListItem.
                tblRowNewEdit1.Visible = value && !mIsUrlFromListItem;
                tblRowNewEdit4.Visible = value && mIsUrlFromListItem;
                tblRowNewEdit2.Visible = tblRowNewEdit3.Visible = value;
            }
        }

        private bool mRowsDispVisible
        {
            get
            {
                return tblRowDisp1.Visible;
            }
            set
            {
                // Same split for display mode.
                tblRowDisp1.Visible = value && !Int_IsUrlFromListItem;
                tblRowDisp2.Visible = tblRowDisp3.Visible = value;
                tblRowDisp4.Visible = value && Int_IsUrlFromListItem;
            }
        }


        private bool mListItemOpenedFromCustomPage
        {
            get
            {
                // True when the dialog runs inside the custom layouts page rather than the list's
                // own forms; it picks the redirect address and the query key for the mode.
                return Request.Url.AbsoluteUri.Contains("PageNewEditUrlReplace.aspx");
            }
        }


        private string mTxtReplacedToText
        {
            get
            {
                return txtReplacedTo.Text;
            }
            set
            {
                // Every assignment also fixes the text box and the three address labels at 350
                // pixels.
                txtReplacedTo.Text = value;

                const int labelWidth = 350;
                txtReplacedTo.Width = lblItemFormUrlEdit.Width = lblItemFormUrlDisp.Width = lblReplacedTo.Width = new Unit(labelWidth);
            }
        }
        #endregion



        #region Events

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                if (this.DesignMode)
                {
                    return;
                }

                // Cleared each request so a warning from an earlier postback doesn't stay.
                lblWarning.Text = "";

                Dictionary<string, string> pageParams = My.Shared.GetPageParams(Request);


                if (!IsPostBack)
                {
                    // Registers this instance as the stored state on the first request only; the
                    // hidden field carries its key to the client.
                    mStaticVariablesManager.SetVariables(ViewState, this);
                    hidStaticVariablesGuid.Value = mStaticVariablesManager.GetVariablesGuid(ViewState);

                    hidSiteAbsoluteUrl.Value = My.Shared.GetSiteAbsoluteUrl(mSPSiteCurrent);
                    hidSiteRelativeUrl.Value = My.Shared.GetSiteRelativeUrl(mSPSiteCurrent);

                    // Adjusts the page form through a shared helper on the first request only.
                    My.Shared.FixAspForm(this);
                }


                mListItemId = My.Shared.GetListDialogItemId(Request);

                if (!IsPostBack)
                {
                    bool proceedToNext;
                    // The custom page passes the mode in its "CustomListItemURL" parameter, so it
                    // is read from there.
                    mListDialogType = mListItemOpenedFromCustomPage ?
                        My.Shared.GetListDialogType(Request, out proceedToNext, "CustomListItemURL") :
                        My.Shared.GetListDialogType(Request, out proceedToNext);

                    // When the helper asks to go on, the dialog reopens as the edit form for the
                    // same record.
                    if (proceedToNext)
                    {
                        RedirectToListItemForm(My.ListDialogType.Edit);
                        return;
                    }
                }


                // The checks run in this order because each later one reads state that assumes the
                // earlier ones passed; mSPSListItem, for example, reads from mSPSList.
                if (!HasAccessToCentralAdministration)
                {
                    mListDialogType = My.ListDialogType.Error;
                    lblWarning.Text = "Can't access to Central Administration site. " +
                        "Check application pool security settings and alternate access mapping for Central Administration site.";
                }
                else if (SettingsUrlReplacement == null)
                {
                    mListDialogType = My.ListDialogType.Error;
                    lblWarning.Text = "Url replacement settings not set.";
                }
                else if (mSPSList == null)
                {
                    mListDialogType = My.ListDialogType.Error;
                    lblWarning.Text = "Can't find list.";
                }
                else if (mSPSListItem == null &&
                        (mListDialogType == My.ListDialogType.Edit || mListDialogType == My.ListDialogType.Disp))
                {
                    mListDialogType = My.ListDialogType.Error;
                    lblWarning.Text = "Can't find list item.";
                }
                else
                {
                    bool listItemLoaded = true;

                    if (!IsPostBack)
                    {
                        // A custom action request either names a list item, whose forms become the
                        // choices, or uses the opening page's address as the target.
                        if (pageParams.Keys.Contains("HPSUCustomAction"))
                        {
                            if (pageParams.Keys.Contains("ListId") && pageParams.Keys.Contains("ItemId"))
                            {
                                mUrlToReplaceListGuid = My.Shared.TryParse<Guid>(pageParams["ListId"]);
                                mUrlToReplaceListItemId = My.Shared.TryParse<int>(pageParams["ItemId"]);
                                mIsUrlFromListItem = true;
                            }
                            else
                            {
                                // Without list and item ids the page that opened this dialog
                                // becomes the target address; without a referrer it stays empty.
                                mTxtReplacedToText = Request.UrlReferrer == null ? "" : Request.UrlReferrer.AbsoluteUri;
                            }
                        }

                        // Edit and display fill the controls from the stored record.
                        if (mListDialogType == My.ListDialogType.Edit || mListDialogType == My.ListDialogType.Disp)
                        {
                            if (mSPSListItem != null)
                            {
                                LoadFromSpListItem(mSPSListItem);
                            }
                            else
                            {
                                lblWarning.Text = "Can't find list item. Reopen site.";
                                mListDialogType = My.ListDialogType.Error;
                                listItemLoaded = false;
                            }
                        }

                        // Assigning the mode again reruns its setter, so the rows follow the
                        // mIsUrlFromListItem value set above.
                        if (listItemLoaded)
                        {
                            // re-set rows visibility
                            mListDialogType = mListDialogType;
                        }
                    }

                    // The created and modified block is filled only on the list's own forms.
                    if (listItemLoaded && !mListItemOpenedFromCustomPage)
                    {
                        My.Shared.ListItemFormSetCreatedModifiedUserInfo(
                            tblUserInfo, mSPSListItem, mListDialogType,
                            it => lblCreatedAt.Text = it,
                            it => pnlUserCreated.Controls.Add(it),
                            it => lblModifiedAt.Text = it,
                            it => pnlUserModified.Controls.Add(it));
                    }
                }



                // These run on every path, the error mode included, to fix web part display, the
                // dialog title and the ribbon; the ribbon's save is routed to btnSave_Click.
                My.Shared.WebPartHideOther(this);
                My.Shared.WebPartFixStyles(this, mSPWebCurrent);
                My.Shared.SetListItemDialogTitle(this, this.Page, mListDialogType);

                My.Shared.ListItemFormSetEventsForRibbon(this, this.Page);
                My.Shared.ListItemProcessRibbonEvents(this, this.Page, new Action<object, EventArgs>(btnSave_Click));
            }
            catch (Exception ex)
            {
                // Any exception turns the dialog into the error view and is logged.
                lblWarning.Text = "Unknown error.";
                mListDialogType = My.ListDialogType.Error;

                My.Shared.LogOSWriteError("Error during load page \"NewEditUrlReplace\".", ex);
            }
        }

        /// <summary>
        /// Also called directly with nulls after the dropdown is refilled. No selection gives empty
        /// text; the address label is HTML-encoded while the target text keeps the raw path-encoded
        /// value.
        /// </summary>
        protected void cmbListItemForm_SelectedIndexChanged(object sender, EventArgs e)
        {
            lblListItemForm.Text = cmbListItemForm.SelectedItem == null ? "" : cmbListItemForm.SelectedItem.Text;
            string formUrl = cmbListItemForm.SelectedItem == null ? "" : cmbListItemForm.SelectedItem.Value;
            lblItemFormUrlEdit.Text = lblItemFormUrlDisp.Text = HttpUtility.HtmlEncode(formUrl);
            mTxtReplacedToText = formUrl;
        }

        /// <summary>
        /// Also invoked from the ribbon's save through Page_Load.
        /// </summary>
        protected void btnSave_Click(object sender, EventArgs e)
        {
            if (mListDialogType == My.ListDialogType.Error)
            {
                return;
            }

            // Validation writes its messages to the error labels and may fill in a generated name.
            if (!CheckInputAndGenerateNameAndShortUrl())
            {
                return;
            }

            My.ValuesGroup<string, object>[] valuesToAdd = LoadToSpListItem();

            if (mListDialogType == My.ListDialogType.New)
            {
                // New records are added as a batch of one; the new ID drives the redirect, or -1
                // when none came back.
                My.SPSListItem spsListItem = mSPSList.Items.AddRange(new My.ValuesGroup<string, object>[][] { valuesToAdd }).FirstOrDefault();
                mListItemId = spsListItem == null ? -1 : spsListItem.ID;
            }
            else if (mListDialogType == My.ListDialogType.Edit)
            {
                // An edit keeps the stored click count.
                mSPSListItem.UpdateBatch(valuesToAdd.Where(it => it.mVal1 != "clicksCount").ToArray());
            }

            // After a save the dialog always reopens in display mode for the same record id.
            RedirectToListItemForm(My.ListDialogType.Disp);
        }

        #endregion


        /// <summary>
        /// For Edit and record 7 on the list forms this goes to the list folder's
        /// "EditForm.aspx?ID=7&amp;IsDlg=1"; on the custom page the form name goes into
        /// CustomListItemURL and the id and IsDlg follow after "&amp;".
        /// </summary>
        void RedirectToListItemForm(My.ListDialogType listDialogType)
        {
            SPUtility.Redirect(
                My.Shared.GetWebRelativeUrl(mSPWebCurrent) +
                (mListItemOpenedFromCustomPage ?
                    "/_layouts/JalroVan/PageNewEditUrlReplace.aspx?CustomListItemURL=" + listDialogType + "Form.aspx&" :
                    "/Lists/HarePoint Short URL Replaced Urls/" + listDialogType + "Form.aspx?") +
                "ID=" + mListItemId +
                "&IsDlg=1",
            SPRedirectFlags.Default, Context);
        }





        /// <summary>
        /// Binds the static check to this control's text boxes and labels; the short-URL output is
        /// written to two labels and a text box.
        /// </summary>
        private bool CheckInputAndGenerateNameAndShortUrl()
        {
            string lblListItemFormErrorText, lblTxtReplacedToErrorText, lblTxtShortUrlNameErrorText;
            bool result = CheckInputAndGenerateNameAndShortUrl(mIsUrlFromListItem, mTxtReplacedToText, mExistedShortUrlNames,
                () => txtShortUrlName.Text, it => txtShortUrlName.Text = it, it => lblShortUrl.Text = lblShortUrl2.Text = txtShortUrl.Text = it, () => ShortUrlText,
                out lblListItemFormErrorText, out lblTxtReplacedToErrorText, out lblTxtShortUrlNameErrorText);

            lblListItemFormError.Text = lblListItemFormErrorText;
            lblTxtReplacedToError.Text = lblTxtReplacedToErrorText;
            lblTxtShortUrlNameError.Text = lblTxtShortUrlNameErrorText;

            return result;
        }
        /// <summary>
        /// Static and driven by delegates, so callers without these controls can run the same
        /// check.
        /// </summary>
        public static bool CheckInputAndGenerateNameAndShortUrl(bool isUrlFromListItem, string urlReplacedTo, string[] existedShortUrlNames,
            Func<string> funcShortUrlNameGet, Action<string> funcShortUrlNameSet, Action<string> funcSetShortUrl, Func<string> funcGenerateShortUrl,
            out string lblListItemFormErrorText, out string lblTxtReplacedToErrorText, out string lblTxtShortUrlNameErrorText)
        {
            // All messages and the shown short address are reset first, so a failed check leaves
            // no stale address.
            lblListItemFormErrorText = lblTxtReplacedToErrorText = lblTxtShortUrlNameErrorText = "";
            funcSetShortUrl("");


            // An invalid target marks both the form chooser and the address field, since either
            // may be on screen.
            if (!My.Shared.CheckUrl(urlReplacedTo))
            {
                lblListItemFormErrorText = lblTxtReplacedToErrorText = "Incorrect url.";
                return false;
            }

            // An empty name gets the smallest positive number not already used: with "1" and "2"
            // taken, 1 and 2 are tried and "3" stays.
            if (string.IsNullOrEmpty(funcShortUrlNameGet()))
            {
                funcShortUrlNameSet("");

                int number = 0;
                do
                {
                    number++;
                    funcShortUrlNameSet(number + "");
                } while (existedShortUrlNames.Contains(funcShortUrlNameGet()));
            }

            // These two checks catch names the user typed; a generated name passes the duplicate
            // check by construction.
            if (!My.Shared.CheckUrlPrefixCharacters(funcShortUrlNameGet()))
            {
                lblTxtShortUrlNameErrorText = "Only letters or digits allowed.";
                return false;
            }
            if (existedShortUrlNames.Contains(funcShortUrlNameGet()))
            {
                lblTxtShortUrlNameErrorText = "This name already existed.";
                return false;
            }


            // The short address is made and shown only after every check passed.
            funcSetShortUrl(funcGenerateShortUrl());

            return true;
        }

        /// <summary>
        /// Loads a stored record into both the edit and display controls.
        /// </summary>
        private bool LoadFromSpListItem(My.SPSListItem spListItem)
        {
            string url = My.Shared.ToString(spListItem["urlToReplace"]);
            lblReplacedTo.Text = HttpUtility.HtmlEncode(url);
            mTxtReplacedToText = url;

            mUrlToReplaceListGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItem["urlToReplaceListGuid"]));
            mUrlToReplaceListItemId = My.Shared.TryParse<int>(My.Shared.ToString(spListItem["urlToReplaceListItemId"]));
            // Set unconditionally; the setter falls back to false when the stored guid and id
            // don't resolve, so the check below sees the outcome.
            mIsUrlFromListItem = true;

            if (mIsUrlFromListItem)
            {
                // Picks the dropdown entry whose address, made relative and lower-cased, matches
                // the stored target, so absolute and relative forms of one address compare equal.
                cmbListItemForm.SelectedIndex = cmbListItemForm.Items.Cast<ListItem>()
                    .Select(it => My.Shared.GetRelativeUrlFromAbsoluteUrl(it.Value, mSPWebCurrent).ToLower())
                    .ToList().IndexOf(My.Shared.GetRelativeUrlFromAbsoluteUrl(url, mSPWebCurrent).ToLower());

                cmbListItemForm_SelectedIndexChanged(null, null);
            }

            txtShortUrlName.Text = My.Shared.ToString(spListItem["shortUrlName"]);
            string description = My.Shared.ToString(spListItem["description"]);
            txtShortUrlDescription.Text = description;
            lblShortUrlDescription.Text = HttpUtility.HtmlEncode(description);

            // Runs validation so the short-URL labels show the stored name's address.
            CheckInputAndGenerateNameAndShortUrl();

            return true;
        }
        /// <summary>
        /// Collects the control values and the current user's name for the record.
        /// </summary>
        private My.ValuesGroup<string, object>[] LoadToSpListItem()
        {
            return LoadToSpListItem(txtShortUrlName.Text, mTxtReplacedToText,
                My.Shared.ToString(mUrlToReplaceListGuid), My.Shared.ToString(mUrlToReplaceListItemId), txtShortUrlDescription.Text,
                mSPWebCurrent.CurrentUser.Name);
        }
        /// <summary>
        /// Builds the field pairs to write; Title and shortUrlName both take the name.
        /// </summary>
        public static My.ValuesGroup<string, object>[] LoadToSpListItem(
            string urlName, string urlToReplace, string urlToReplaceListGuid, string urlToReplaceListItemId, string description,
            string currentUserName)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["Title"] = urlName;
            values["urlToReplace"] = urlToReplace;
            values["urlToReplaceListGuid"] = urlToReplaceListGuid;
            values["urlToReplaceListItemId"] = urlToReplaceListItemId;
            values["shortUrlName"] = urlName;
            values["description"] = description;
            values["authorText"] = currentUserName;
            // The click count starts at zero as text; an edit leaves it out.
            values["clicksCount"] = 0 + "";

            return values.Select(it => new My.ValuesGroup<string, object> { mVal1 = it.Key, mVal2 = it.Value, }).ToArray();
        }

        /// <summary>
        /// Returns the current web's absolute address followed by "/_layouts/JalroVan/".
        /// </summary>
        public static string GetLayoutsApplicationFolderPathWithClosingSlash()
        {
            return My.Shared.GetWebAbsoluteUrl(mSPWebCurrent) + "/_layouts/JalroVan/";
        }
    }
}
