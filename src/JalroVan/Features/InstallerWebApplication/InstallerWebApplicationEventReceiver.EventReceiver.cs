/*
 * Registers or removes an HTTP module, a safe-control entry for the web part and a workflow action
 * for the web application that owns the feature. Each step passes a one-element array to a Shared
 * helper and gets back an out array. Any entry in that array is treated as a failure by throwing
 * an empty exception into the step's own catch, which logs the web application URLs. The steps are
 * independent, so one failure does not stop the next.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Utilities;
using My;

namespace JalroVan.Features.InstallerWebApplication
{
    /// <summary>
    /// Install/Uninstall Feature Receiver. WebApplication level features. Install http modules, safe controls, workflow actions.
    /// </summary>
    [Guid("7427807f-9d10-47c9-9b08-de25685273f4")]
    public class InstallerWebApplicationEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Feature Installed.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            FeatureActivateDeactivate(properties, true);
        }

        /// <summary>
        /// Feature Uninstalling.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            FeatureActivateDeactivate(properties, false);
        }

        private static void FeatureActivateDeactivate(SPFeatureReceiverProperties properties, bool isActivate)
        {
            // OS event log source Install
            Shared.LogOSRegisterSource();

            // The parent is cast to SPWebApplication, so the feature must be
            // web-application-scoped.
            var spWebApplication = (SPWebApplication)properties.Feature.Parent;
            Shared.LogOSWriteInformation((isActivate ? "Activating" : "Deactivating") + " web application level feature." + Environment.NewLine + "spWebApplication=" + Shared.GetWebApplicationUrl(spWebApplication));

            try
            {
                // The helpers take arrays, so the single web application is wrapped. The same
                // array feeds the URL list in each error message.
                var spWebApplicationArr = new SPWebApplication[] { spWebApplication };

                try
                {
                    SPWebApplication[] spWebApplicationResultArr;
                    Shared.HttpModuleInstallOrUninstall(spWebApplicationArr, new Type[] { typeof(JalroVanHttpModule) }, isActivate, out spWebApplicationResultArr);
                    // An empty result array counts as success. Any leftover entry is routed to the
                    // catch below through this message-less throw, and that catch supplies the
                    // context for the log.
                    if (spWebApplicationResultArr.Length > 0)
                    {
                        throw new Exception();
                    }
                }
                catch (Exception ex)
                {
                    Shared.LogOSWriteError("Can't " + (isActivate ? "add" : "remove") + " http modules in web applications: " + Shared.ArrayToString(spWebApplicationArr.Select(it => Shared.GetWebApplicationUrl(it)).ToArray(), ", ") + ".", ex);
                }

                try
                {
                    // The safe-control step is skipped when
                    // IsFeatureEventReceiverRunnedFromVisualStudio returns true. The module and
                    // workflow-action steps run either way.
                    if (!Shared.IsFeatureEventReceiverRunnedFromVisualStudio())
                    {
                        SPWebApplication[] spWebApplicationResultArr;
                        Shared.SafeControlRegisterInstallOrUninstall(spWebApplicationArr, new Type[] { typeof(JalroVan.WebParts.JalroVan.JalroVan) }, isActivate, out spWebApplicationResultArr);
                        if (spWebApplicationResultArr.Length > 0)
                        {
                            throw new Exception();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Shared.LogOSWriteError("Can't " + (isActivate ? "add" : "remove") + " safe control registry in web applications: " + Shared.ArrayToString(spWebApplicationArr.Select(it => Shared.GetWebApplicationUrl(it)).ToArray(), ", ") + ".", ex);
                }

                try
                {
                    SPWebApplication[] spWebApplicationResultArr;
                    // Follows the same pattern as the module step: any web application left in the
                    // result array counts as a failure.
                    Shared.WorkflowActionRegisterInstallOrUninstall(spWebApplicationArr, new Type[] { typeof(JalroVanWorkflowAction) }, isActivate, out spWebApplicationResultArr);
                    if (spWebApplicationResultArr.Length > 0)
                    {
                        throw new Exception();
                    }
                }
                catch (Exception ex)
                {
                    Shared.LogOSWriteError("Can't " + (isActivate ? "add" : "remove") + " workflow action registry in web applications: " + Shared.ArrayToString(spWebApplicationArr.Select(it => Shared.GetWebApplicationUrl(it)).ToArray(), ", ") + ".", ex);
                }
            }
            catch (Exception ex)
            {
                // Catches what the step handlers let through, for example a failure while building
                // the URL list inside one of their log messages. It logs that failure together
                // with the web application URL.
                Shared.LogOSWriteError("Can't " + (isActivate ? "activate" : "deactivate") + " web application level feature." + Environment.NewLine + "spWebApplication=" + Shared.GetWebApplicationUrl(spWebApplication), ex);
            }
        } // FeatureActivateDeactivate
    }
}
