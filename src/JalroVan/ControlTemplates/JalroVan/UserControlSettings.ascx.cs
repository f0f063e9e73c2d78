/*
 * Backs a SharePoint settings form where the user picks a web application and one of its site
 * collections for URL replacement, enters a URL prefix, sets a click-counting flag and edits
 * license keys, and then sees the license status. The two selection properties fill their
 * drop-down lists lazily, and the web-application setter clears the site list so that the next
 * site read rebuilds it for the chosen application. RefreshInfo runs on the first load and after
 * each save, reading the stored settings back into the controls. Save checks its inputs in order
 * and stops at the first failure, but it stores the license keys either way.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace JalroVan.ControlTemplates.JalroVan {

    public partial class UserControlSettings : UserControl {
        private static SPFarm mSPFarm {
            get { return SPFarm.Local; }
        }

        private static SPSite mSPSite {
            get { return SPContext.Current.Site; }
        }

        private static SPWeb mSPWeb {
            get { return SPContext.Current.Web; }
        }

        private SPWebApplication mSelectedWebApplication {
            get {
                // The list is filled from the farm only while it is empty, so later reads keep the
                // existing items and the user's selection.
                if (cmbWebApplication.Items.Count == 0)
                    cmbWebApplication.Items
                        .AddRange(My.Shared.GetWebApplicationsForUrlReplacing(mSPFarm)
                            .Select(it => new ListItem {Text = it.DisplayName, Value = it.Id.ToString()})
                            .ToArray());

                // The applications are fetched again and matched on the Id text held in the
                // selected item's Value. FirstOrDefault gives null when nothing matches.
                return My.Shared.GetWebApplicationsForUrlReplacing(mSPFarm)
                    .Where(it => it.Id.ToString() == cmbWebApplication.SelectedItem.Value).FirstOrDefault();
            }
            set {
                // Selects the item by the position of the Id string among the item values. IndexOf
                // gives -1 when the Id is absent, which clears the selection just as a null value
                // does.
                cmbWebApplication.SelectedIndex = value == null || cmbWebApplication.Items.Count == 0
                    ? -1
                    : cmbWebApplication.Items.Cast<ListItem>().Select(it => it.Value).ToList().IndexOf(value.Id.ToString());

                cmbSite.Items.Clear();
                // Clearing the site items makes this self-assignment run the site getter, which
                // rebuilds the list for the current application, and then hands the result to the
                // site setter.
                mSelectedUrlReplacementSite = mSelectedUrlReplacementSite;
            }
        }

        private SPSite mSelectedUrlReplacementSite {
            get {
                if (cmbSite.Items.Count == 0) {
                    // With no application selected the list stays empty, so later reads return
                    // null.
                    var lSPSites = mSelectedWebApplication == null
                        ? new SPSite[0]
                        : My.Shared.GetSitesOfWebApplicationsForUrlReplacing(new[] {mSelectedWebApplication});

                    cmbSite.Items.AddRange(
                        lSPSites.Select(it => new ListItem {Text = it.Url, Value = it.ID.ToString()}).ToArray());
                }

                // Returns null when no application or no site item is selected. Otherwise the
                // sites are fetched again and matched on the ID text.
                return mSelectedWebApplication == null || cmbSite.SelectedItem == null
                    ? null
                    : My.Shared.GetSitesOfWebApplicationsForUrlReplacing(new[] {mSelectedWebApplication}).Where(it => it.ID.ToString() == cmbSite.SelectedItem.Value).FirstOrDefault();
            }
            set {
                cmbSite.SelectedIndex = value == null || cmbSite.Items.Count == 0
                    ? -1
                    : cmbSite.Items.Cast<ListItem>().Select(it => it.Value).ToList().IndexOf(value.ID.ToString());
            }
        }

        private string[] LicenseKeys {
            // Splits the text box into one candidate key per line, keeping empty lines, and
            // filters them through the licensing helper. The setter joins the keys back with
            // newlines.
            get { return My.Licensing.GetRightLicenseKeys(txtLicenses.Text.Split(new[] {Environment.NewLine}, StringSplitOptions.None)); }
            set { txtLicenses.Text = My.Shared.ArrayToString(value, Environment.NewLine); }
        }

        protected void Page_Load(object sender, EventArgs e) {
            if (!IsPostBack) {
                // This self-assignment fills both lists before RefreshInfo applies the stored
                // selection.
                mSelectedWebApplication = mSelectedWebApplication;

                RefreshInfo();
            }
        }

        protected void btnViewListReplacedUrls_OnClick(object sender, EventArgs e) {
            SPUtility.Redirect(mSPSite.Url + "/Lists/HarePoint Short URL Replaced Urls/AllItems.aspx", SPRedirectFlags.Default, Context);
        }

        protected void cmbWebApplication_SelectedIndexChanged(object sender, EventArgs e) {
            mSelectedWebApplication = mSelectedWebApplication;
        }

        protected void cmbSite_SelectedIndexChanged(object sender, EventArgs e) {
            mSelectedUrlReplacementSite = mSelectedUrlReplacementSite;
        }

        protected void btnSave_Click(object sender, EventArgs e) {
            // Clears every message so that only the errors from this attempt are shown.
            lblWarning.Text = lblTxtUrlPrefixError.Text = lblCmbWebApplicationError.Text = lblCmbSiteError.Text = "";
            if (mSelectedWebApplication == null) {
                lblCmbWebApplicationError.Text = "Value can't be empty.";
            } else if (mSelectedUrlReplacementSite == null) {
                lblCmbSiteError.Text = "Value can't be empty.";
            } else if (!My.Shared.CheckUrlPrefixCharacters(txtUrlPrefix.Text)) {
                lblTxtUrlPrefixError.Text = "Allowed only letters or digits.";
            } else if (!My.Shared.CheckUrlPrefixWords(txtUrlPrefix.Text)) {
                lblTxtUrlPrefixError.Text = "System words not allowed.";
            } else {
                My.Shared.ListPropertiesSetProperty(mSPWeb, "considerTheClicks", My.Shared.ToString(chkConsiderTheClicks.Checked));

                My.Shared.SettingsUrlReplacementSet(mSPWeb, mSelectedWebApplication, mSelectedUrlReplacementSite, txtUrlPrefix.Text);
            }

            // Runs outside the validation chain, so keys are saved even when another field is
            // rejected.
            My.Shared.SettingLicensesSet(mSPWeb, LicenseKeys);

            // Reloads from storage, so rejected edits in other fields are replaced by the stored
            // values.
            RefreshInfo();
        }

        protected void btnCancel_Click(object sender, EventArgs e) {
            SPUtility.Redirect(Request.Url.AbsoluteUri, SPRedirectFlags.Default, Context);
        }

        private void RefreshInfo() {
            // A missing or unparsable stored flag defaults to checked.
            chkConsiderTheClicks.Checked = My.Shared.TryParse<bool>(My.Shared.ListPropertiesGetProperty(mSPWeb, "considerTheClicks")) ?? true;

            SPWebApplication lSPWebApplication;
            SPSite lSPSite;
            string lUrlPrefix;
            My.Shared.SettingsUrlReplacementGet(mSPFarm, mSPWeb, out lSPWebApplication, out lSPSite, out lUrlPrefix);
            // The application must be set first, because its setter rebuilds the site list that
            // the next line searches.
            mSelectedWebApplication = lSPWebApplication;
            mSelectedUrlReplacementSite = lSPSite;
            txtUrlPrefix.Text = lUrlPrefix;

            // Each later read of LicenseKeys parses the text box again, so the counts below
            // reflect the stored keys.
            LicenseKeys = My.Shared.SettingLicensesGet(mSPWeb);

            lblRequiredFullCount.Text = My.Licensing.RequiredLicensesCount(mSPFarm).ToString();
            lblInstalledFullCount.Text = My.Licensing.GetFullLicenseKeys(LicenseKeys).Length.ToString();
            lblInstalledTrialCount.Text = My.Licensing.GetTrialLicenseKeys(LicenseKeys).Length.ToString();

            var lFirstInstalledTime = My.Shared.SettingInstalledTimeGet(mSPWeb);
            var lLicensesInstalled = My.Licensing.IsLicensesInstalled(mSPFarm, LicenseKeys);
            var lTrialValid = My.Licensing.IsTrialPeriodAvailable(lFirstInstalledTime, LicenseKeys);
            var lTrialRemain = My.Licensing.TrialPeriodRemain(lFirstInstalledTime, LicenseKeys);
            var lUnlocked = My.Licensing.LicensingApplicationUnlocked(mSPFarm, lFirstInstalledTime, LicenseKeys);

            lblStatus.Text = lblStatusError.Text = "";

            // An unlocked state shows lblStatus and hides lblStatusError, and a locked state does
            // the reverse. Text written to the hidden label stays invisible.
            lblStatusError.Visible = !(lblStatus.Visible = lUnlocked);
            
            // Installed licenses take precedence over the trial. For example, a valid trial with 5
            // days left shows "Trial period. 5 days remained." only when not all licenses are
            // installed.
            if (lLicensesInstalled) {
                lblStatus.Text = "All licenses installed.";
            } else if (lTrialValid) {
                lblStatus.Text = String.Format("Trial period. {0} days remained.", lTrialRemain);
            } else {
                lblStatusError.Text = "Trial period expired.";
            }
        }
    }
}
