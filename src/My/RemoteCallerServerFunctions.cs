/*
 * Turns typed list requests into string calls to the remote caller web service and parses the
 * string arrays that come back. Each public method names a service function, packs its parameters
 * with Shared.GetDelimiter levels and sends them through Shared.WebServiceCall, together with the
 * site and web GUIDs held in the SPSServiceInfo that Init builds. ItemsAddUpdateDelete and
 * GetListItems also call GetListFields remotely, because field types are needed to encode and
 * decode the Base64 values.
 */
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web;
using Microsoft.SharePoint.WebControls;
using System.Security.Policy;
using System.Security.Permissions;

namespace My
{
    public class RemoteCallerServerFunctions
    {
        /// <summary>
        /// Holds the web URL and the site and web GUIDs used for every call; only Init sets it.
        /// </summary>
        SPSServiceInfo mSPSServiceInfo;

        /// <summary>
        /// These GUIDs are sent with each call so that the service opens the same site and web.
        /// </summary>
        private Guid mSiteGuid
        {
            get
            {
                return mSPSServiceInfo.mSiteGuid;
            }
        }

        private Guid mWebGuid
        {
            get
            {
                return mSPSServiceInfo.mWebGuid;
            }
        }

        /// <summary>
        /// Takes only the URL and GUIDs from the given info and builds a new one for the
        /// RemoteCaller reference.
        /// </summary>
        public RemoteCallerServerFunctions(SPSServiceInfo spsServiceInfo)
        {
            Init(spsServiceInfo.WebUrl, spsServiceInfo.mSiteGuid, spsServiceInfo.mWebGuid);
        }

        public RemoteCallerServerFunctions(string webUrl, Guid siteGuid, Guid webGuid)
        {
            Init(webUrl, siteGuid, webGuid);
        }

        private void Init(string webUrl, Guid siteGuid, Guid webGuid)
        {
            mSPSServiceInfo = new SPSServiceInfo(webUrl, siteGuid, webGuid, WebServiceReference.RemoteCaller, false);
        }

        //GetLists()*GuidString¦Text
        public ValuesGroup<Guid, string>[] GetLists()
        {
            string functionName = "GetLists";
            string[] parameters = new string[] { };
            string[] result = Shared.WebServiceCall(mSPSServiceInfo, (JalroVan.RefRemoteCaller.RemoteCaller x) => x.CallFunction(mSiteGuid, mWebGuid, functionName, parameters));
            // Entries that do not split into exactly two parts, or whose first part is not a GUID,
            // are dropped, so a malformed entry shortens the result instead of failing the call.
            return result.Select(it => it.Split(new string[] { Shared.GetDelimiter(1) }, StringSplitOptions.None)).Where(itSpl => itSpl.Length == 2).Select(itSpl => new { itSpl, guidParse = Shared.TryParse<Guid>(itSpl[0]) }).Where(e => e.guidParse != null).Select(e => new ValuesGroup<Guid, string>() { mVal1 = e.guidParse.Value, mVal2 = e.itSpl[1] }).ToArray();
        }

        //GetListFields(GuidString)*FieldInternalName¦SPFieldType
        public ValuesGroup<string, SPFieldType>[] GetListFields(Guid listGuid)
        {
            string functionName = "GetListFields";
            string[] parameters = new string[] { listGuid.ToString() };
            string[] result = Shared.WebServiceCall(mSPSServiceInfo, (JalroVan.RefRemoteCaller.RemoteCaller x) => x.CallFunction(mSiteGuid, mWebGuid, functionName, parameters));
            // Unlike GetLists, nothing is filtered here, so an entry without the delimiter makes
            // itSpl[1] throw IndexOutOfRangeException.
            return result.Select(it => it.Split(new string[] { Shared.GetDelimiter(1) }, StringSplitOptions.None)).Select(itSpl => new ValuesGroup<string, SPFieldType>() { mVal1 = itSpl[0], mVal2 = Shared.TryParse<SPFieldType>(itSpl[1]).Value }).ToArray();
        }

        //ItemsAddUpdateDelete(GuidString,ValuesGroup<Int32¦ValuesGroup<FieldInternalName¦FileValue>[]>[])*ItemId'sInts
        public int[] ItemsAddUpdateDelete(Guid listGuid, ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]>[] changes)
        {
            // A separate remote call fetches the field types needed to encode each value; a field
            // name that is not in the list throws KeyNotFoundException before anything is sent.
            Dictionary<string, SPFieldType> listFields = GetListFields(listGuid).ToDictionary(p => p.mVal1, el => el.mVal2);
            string functionName = "ItemsAddUpdateDelete";
            // Packs the changes in the layout the service's ItemsAddUpdateDelete splits: the
            // action name, level 2, then entries joined by level 3, each being the internal name,
            // level 4 and the encoded value, with changes joined by level 1; one Update of Title
            // gives Update D2 Title D4 followed by the encoded value.
            string[] parameters = new string[] { listGuid.ToString(), Shared.ArrayToString(changes.Select(it => it.mVal1.ToString() + Shared.GetDelimiter(2) + Shared.ArrayToString(it.mVal2.Select(it3 => it3.mVal1 + Shared.GetDelimiter(4) + RemoteCallerFunctions.GetListItemStringValueBase64FromObject(listFields[it3.mVal1], it3.mVal2)).ToArray(), Shared.GetDelimiter(3))).ToArray(), Shared.GetDelimiter(1)) };
            string[] result = Shared.WebServiceCall(mSPSServiceInfo, (JalroVan.RefRemoteCaller.RemoteCaller x) => x.CallFunction(mSiteGuid, mWebGuid, functionName, parameters));
            // Returned strings that do not parse as integers are skipped.
            return result.Select(it => Shared.TryParse<int>(it)).Where(tryParse => tryParse != null).Select(tryParse => tryParse.Value).ToArray();
        }

        //GetListItems(GuidString)*Item'sFieldInternalName¦FileValueItem's¦Item1FieldInternalName¦FileValueItem's¦Item2FieldInternalName¦FileValueI...
        public ValuesGroup<int, Dictionary<string, object>>[] GetListItems(Guid listGuid)
        {
            string functionName = "GetListItems";
            string[] parameters = new string[] { listGuid.ToString() };
            string[] result = Shared.WebServiceCall(mSPSServiceInfo, (JalroVan.RefRemoteCaller.RemoteCaller x) => x.CallFunction(mSiteGuid, mWebGuid, functionName, parameters));
            // Field types are fetched after the items in a second remote call, so the items and
            // the types come from two separate requests.
            Dictionary<string, SPFieldType> listFields = GetListFields(listGuid).ToDictionary(p => p.mVal1, el => el.mVal2);
            return result.Select(it => it.Split(new string[] { Shared.GetDelimiter(1) }, StringSplitOptions.None)).Select(itSpl =>
            {
                ValuesGroup<int, Dictionary<string, object>> ret = new ValuesGroup<int, Dictionary<string, object>>();
                ret.mVal1 = Shared.TryParse<int>(itSpl[0]).Value;
                string[] fieldEntries = itSpl[1].Split(new string[] { Shared.GetDelimiter(2) }, StringSplitOptions.None);
                // A field name returned for an item but missing from listFields throws
                // KeyNotFoundException, and a name repeated within one item makes ToDictionary
                // throw ArgumentException.
                ret.mVal2 = fieldEntries.Select(it3 => it3.Split(new string[] { Shared.GetDelimiter(3) }, StringSplitOptions.None)).Select(it3Spl => new ValuesGroup<string, object>() { mVal1 = it3Spl[0], mVal2 = RemoteCallerFunctions.GetListItemObjectValueFromStringBase64(listFields[it3Spl[0]], it3Spl[1]) }).ToDictionary(p => p.mVal1, el => el.mVal2);
                return ret;
            }).ToArray();
        }
    }
}
