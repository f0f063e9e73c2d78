/*
 * SOAP service whose CallFunction runs a named function through
 * RemoteCallerClientFunctions.CallFunctionByName with SharePoint elevated privileges, and whose
 * CheckAccess answers a fixed string.
 */
using System.Web.Services;
using Microsoft.SharePoint;
using System;
using My;
namespace WebServiceDefinitions
{
    [WebService(Namespace = "http://www.harepoint.com/shorturl")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class RemoteCaller
    {
        [WebMethod]
        public string[] CallFunction(Guid siteGuid, Guid webGuid, string functionName, string[] parameters)
        {
            // Stays null when the call throws; the inner catch logs errors from the delegate, the
            // outer one errors from the elevation itself.
            string[] ret = null;
            try 
            {
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    try
                    {
                        ret = RemoteCallerClientFunctions.CallFunctionByName(siteGuid, webGuid, functionName, parameters);
                    }
                    catch (Exception ex) { Shared.LogOSWriteError("Unable to execute web service code on client side.", ex); }
                }
                );
            }
            catch(Exception ex) { Shared.LogOSWriteError("Unable to execute web service code on client side.", ex); }
            return ret;
        }
        [WebMethod]
        public string CheckAccess()
        {
            // Boolean.ToString gives "True".
            return true.ToString();
        }
    }

}
