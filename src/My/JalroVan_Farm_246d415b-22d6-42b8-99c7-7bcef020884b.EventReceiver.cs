using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System.Web;
using System.Workflow;

namespace My
{
  /// <summary>
  /// HarePoint Short URL feature event raceivers.
  /// </summary>
  [Guid("246d415b-22d6-42b8-99c7-7bcef020884b")]
  public partial class JalroVan_Farm_246d415b_22d6_42b8_99c7_7bcef020884b : SPFeatureReceiver
  {
  }
}
