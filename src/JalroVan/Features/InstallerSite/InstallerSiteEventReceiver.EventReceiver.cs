/*
 * Writes one OS event log entry when the site-collection-scoped feature is activated or
 * deactivated. Both overrides call one helper with a flag, and the helper registers the log source
 * before writing a message that names the site collection URL.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using My;

namespace JalroVan.Features.InstallerSite
{
    /// <summary>
    /// Feature Install Receiver.
    /// </summary>
    [Guid("c789e47c-a21c-4082-9d47-509953836a5f")]
    public class InstallerSiteEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// FeatureActivated
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            FeatureActivateDeactivate(properties, true);
        }

        /// <summary>
        /// FeatureDeactivating
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            FeatureActivateDeactivate(properties, false);
        }

        private static void FeatureActivateDeactivate(SPFeatureReceiverProperties properties, bool isActivate)
        {
            // OS event log source Install
            Shared.LogOSRegisterSource();

            // The parent is cast to SPSite, so this receiver assumes a site-collection-scoped
            // feature. Any other scope throws here, and nothing in this method catches it.
            var spSite = (SPSite)properties.Feature.Parent;
            Shared.LogOSWriteInformation((isActivate ? "Activating" : "Deactivating") + " site collection level feature." + Environment.NewLine + "spSite=" + Shared.GetSiteAbsoluteUrl(spSite));
        } // FeatureActivateDeactivate
    }
}
