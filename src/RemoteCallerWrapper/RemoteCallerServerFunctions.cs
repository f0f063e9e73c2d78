/*
 * Calls the remote caller web service for one site and web and turns its string replies into typed
 * values. Each method encodes its arguments as strings and sends them with a function name through
 * Shared.WebServiceCall and CallFunction, then splits the reply on Shared.GetDelimiter levels.
 * Reading and writing list items first fetch the list's field types, because each value is
 * converted to and from Base64 text according to its field type. Both constructors go through
 * Init, which builds the SPSServiceInfo that supplies the site and web ids.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using JalroVan;
using JalroVan.RefRemoteCaller;

using Microsoft.SharePoint;

namespace RemoteCallerWrapper
{
    public class RemoteCallerServerFunctions
    {
        SPSServiceInfo mSPSServiceInfo;

        Guid mSiteGuid { get { return mSPSServiceInfo.mSiteGuid; } }
        Guid mWebGuid { get { return mSPSServiceInfo.mWebGuid; } }

        public RemoteCallerServerFunctions(SPSServiceInfo spsServiceInfo)
        {
            // Only the URL and ids are taken from the given info; Init builds a new info for the
            // RemoteCaller reference instead of keeping this one.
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

        /// <summary>
        /// Each reply row is expected as an id, delimiter 1, then a title. Rows that do not split
        /// into exactly two parts, or whose id is not a Guid, are skipped, so the result can be
        /// shorter than the reply.
        /// </summary>
        public ValuesGroup<Guid, string>[] GetLists()
        {
            string functionName = "GetLists";
            var parameters = new string[0];

            var res = Shared.WebServiceCall
            (
                mSPSServiceInfo,
                it => it.CallFunction(mSiteGuid, mWebGuid, functionName, parameters)
            );

            return
            (
            from it in res
            let itSpl = it.Split(new string[] { Shared.GetDelimiter(1) }, StringSplitOptions.None)
            where itSpl.Length == 2
            let id = Shared.TryParse<Guid>(itSpl[0])
            where id != null
            select new ValuesGroup<Guid, string> { mVal1 = id.Value, mVal2 = itSpl[1] }
            ).ToArray();
        }

        /// <summary>
        /// Rows are a field name, delimiter 1, then a type name, with no filtering: a row without
        /// the delimiter throws IndexOutOfRangeException, and a type name for which TryParse gives
        /// null throws on .Value.
        /// </summary>
        public ValuesGroup<string, SPFieldType>[] GetListFields(Guid listGuid)
        {
            string functionName = "GetListFields";
            var parameters = new string[] { listGuid.ToString() };

            var res = Shared.WebServiceCall
            (
                mSPSServiceInfo,
                it => it.CallFunction(mSiteGuid, mWebGuid, functionName, parameters)
            );

            return
            (
            from it in res
            let itSpl = it.Split(new string[] { Shared.GetDelimiter(1) }, StringSplitOptions.None)
            select new ValuesGroup<string, SPFieldType>
            {
                mVal1 = itSpl[0],
                mVal2 = Shared.TryParse<SPFieldType>(itSpl[1]).Value
            }
            ).ToArray();
        }

        public int[] ItemsAddUpdateDelete(Guid listGuid, ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]>[] changes)
        {
            // Field types are fetched in a separate call first; a change that names a field the
            // list lacks throws KeyNotFoundException before anything is sent.
            var listFields = GetListFields(listGuid).ToDictionary(p => p.mVal1, el => el.mVal2);

            string functionName = "ItemsAddUpdateDelete";
            // Changes are joined by delimiter 1. Each change is its update type, delimiter 2, then
            // its fields joined by delimiter 3, and each field is a name, delimiter 4, then its
            // Base64 value. For example, two one-field changes become type d2 name d4 value d1
            // type d2 name d4 value.
            var parameters =
            new string[] {
                listGuid.ToString(),
                Shared.ArrayToString
                (
                    (
                        from it in changes
                        select it.mVal1.ToString() +
                        Shared.GetDelimiter(2) +
                        Shared.ArrayToString
                        (
                            (
                            from it3 in it.mVal2
                            select it3.mVal1 + Shared.GetDelimiter(4) + RemoteCallerFunctions.GetListItemStringValueBase64FromObject(listFields[it3.mVal1], it3.mVal2)
                            ).ToArray(),
                            Shared.GetDelimiter(3)
                        )
                     ).ToArray(), 
                     Shared.GetDelimiter(1)
                )
            };

            var res = Shared.WebServiceCall
            (
                mSPSServiceInfo,
                it => it.CallFunction(mSiteGuid, mWebGuid, functionName, parameters)
            );

            // Only reply strings that parse as integers are returned, so the array can be shorter
            // than the list of changes and its positions need not match them.
            return
            (
            from it in res
            let tryParse = Shared.TryParse<int>(it)
            where tryParse != null
            select tryParse.Value
            ).ToArray();
        }

        public ValuesGroup<int, Dictionary<string, object>>[] GetListItems(Guid listGuid)
        {
            string functionName = "GetListItems";
            var parameters = new string[] { listGuid.ToString() };

            var res = Shared.WebServiceCall
            (
                mSPSServiceInfo,
                it => it.CallFunction(mSiteGuid, mWebGuid, functionName, parameters)
            );

            // Here the items are fetched before the field types, which are still needed to decode
            // each Base64 value.
            var listFields = GetListFields(listGuid).ToDictionary(p => p.mVal1, el => el.mVal2);

            // Rows are an id, delimiter 1, then the fields; fields are split by delimiter 2 and
            // each name from its value by delimiter 3, one level lower than the write format uses.
            return
            (
            from it in res
            let itSpl = it.Split(new string[] { Shared.GetDelimiter(1) }, StringSplitOptions.None)
            select new ValuesGroup<int, Dictionary<string, object>>
            {
                // A non-integer id throws, and so does a row or field missing its delimiter or a
                // field name the list lacks; duplicate field names in one row make ToDictionary
                // throw.
                mVal1 = Shared.TryParse<int>(itSpl[0]).Value,
                mVal2 =
                (
                    from it3 in itSpl[1].Split(new string[] { Shared.GetDelimiter(2) }, StringSplitOptions.None)
                    let fieldValueSpl = it3.Split(new string[] { Shared.GetDelimiter(3) }, StringSplitOptions.None)
                    select new
                    {
                        fieldName = fieldValueSpl[0],
                        fieldValue = RemoteCallerFunctions.GetListItemObjectValueFromStringBase64(listFields[fieldValueSpl[0]], fieldValueSpl[1])
                    }
                ).ToDictionary(p => p.fieldName, el => el.fieldValue)
            }
            ).ToArray();
        }
    }
}
