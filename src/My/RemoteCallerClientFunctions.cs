/*
 * Runs named list operations against one SharePoint site and web for a remote caller, exchanging
 * only string arrays. The static CallFunctionByName opens the site and web from their GUIDs, looks
 * the function name up in a delegate table built from the new instance, runs that handler and
 * disposes the site and web when the using block ends. Each handler parses its string parameters,
 * works on the list and returns results packed with Shared.GetDelimiter levels, which
 * RemoteCallerServerFunctions builds and parses on the calling side.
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
    public class RemoteCallerClientFunctions : IDisposable
    {
        /// <summary>
        /// The empty dictionary from this initializer is replaced in the constructor by the table
        /// Shared.GetDelegates returns.
        /// </summary>
        Dictionary<string, TemplateClientFunction> mDelegates = new Dictionary<string, TemplateClientFunction>();
        private SPSite mSPSite;
        private SPWeb mSPWeb;

        /// <summary>
        /// The web is opened from the site, so the site must be fetched first; Dispose releases
        /// both.
        /// </summary>
        private RemoteCallerClientFunctions(Guid siteGuid, Guid webGuid)
        {
            mSPSite = Shared.GetSite(siteGuid);
            mSPWeb = Shared.GetWeb(mSPSite, webGuid);
            mDelegates = Shared.GetDelegates<TemplateClientFunction>(this);
        }

        /// <summary>
        /// A fresh instance is created for each call, so no site, web or delegate table is kept
        /// between calls, and the using block disposes them even when the handler throws.
        /// </summary>
        public static string[] CallFunctionByName(Guid siteGuid, Guid webGuid, string functionName, string[] parameters)
        {
            using (RemoteCallerClientFunctions client = new RemoteCallerClientFunctions(siteGuid, webGuid))
            {
                return client.CallFunctionByName(functionName, parameters);
            }
        }

        /// <summary>
        /// An unknown function name is not checked here, so the dictionary indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private string[] CallFunctionByName(string functionName, string[] parameters)
        {
            return mDelegates[functionName](parameters);
        }

        //GetLists()*GuidString¦Text
        private string[] GetLists(string[] parameters)
        {
            // The parameters are ignored; each list becomes its ID and title joined by delimiter
            // level 1, so a list titled Tasks gives its GUID, the delimiter, then Tasks.
            return mSPWeb.Lists.Cast<SPList>().Select(it => it.ID.ToString() + Shared.GetDelimiter(1) + it.Title).ToArray();
        }

        //GetListFields(GuidString)*FieldInternalName¦FieldTypeString
        private string[] GetListFields(string[] parameters)
        {
            return GetListFields(Shared.TryParse<Guid>(parameters[0]).Value).Select(it => it.mVal1 + Shared.GetDelimiter(1) + it.mVal2.ToString()).ToArray();
        }

        /// <summary>
        /// ItemsAddUpdateDelete and GetListItems use this to learn each field's type, which the
        /// Base64 value conversions need.
        /// </summary>
        private ValuesGroup<string, SPFieldType>[] GetListFields(Guid listGuid)
        {
            return Shared.GetList(mSPWeb, listGuid).Fields.Cast<SPField>().Select(it => new ValuesGroup<string, SPFieldType>() { mVal1 = it.InternalName, mVal2 = it.Type }).ToArray();
        }

        //AddUpdateDelete(GuidString,ValuesGroup<Int32¦ValuesGroup<FieldInternalName¦FileValue>[]>[])*ItemId's
        private string[] ItemsAddUpdateDelete(string[] parameters)
        {
            SPList spList = Shared.GetList(mSPWeb, Shared.TryParse<Guid>(parameters[0]).Value);
            Dictionary<string, SPFieldType> listFields = GetListFields(spList.ID).ToDictionary(p => p.mVal1, el => el.mVal2);
            // parameters[1] is split at four delimiter levels: level 1 between changes, level 2
            // between a change's action and its field entries, level 3 between entries, and level
            // 4 between a field's internal name and its Base64 value. A field name that is not in
            // listFields throws KeyNotFoundException, and ToArray parses the whole batch before
            // any item is touched.
            var changes = parameters[1].Split(new string[] { Shared.GetDelimiter(1) }, StringSplitOptions.None).Select(it => it.Split(new string[] { Shared.GetDelimiter(2) }, StringSplitOptions.None)).Select(itmSpl =>
            {
                ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]> p = new ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]>();
                p.mVal1 = Shared.TryParse<SPSListUpdateType>(itmSpl[0]).Value;
                string[] fieldEntries = itmSpl[1].Split(new string[] { Shared.GetDelimiter(3) }, StringSplitOptions.None);
                p.mVal2 = fieldEntries.Select(it => it.Split(new string[] { Shared.GetDelimiter(4) }, StringSplitOptions.None)).Select(it3Spl => new ValuesGroup<string, object>() { mVal1 = it3Spl[0], mVal2 = RemoteCallerFunctions.GetListItemObjectValueFromStringBase64(listFields[it3Spl[0]], it3Spl[1]) }).ToArray();
                return p;
            }).ToArray();
            List<int> changedIds = new List<int>();
            try
            {
                Array.ForEach(changes, it =>
                {
                    var action = it.mVal1;
                    var values = it.mVal2;

                    // The ID entry, if there is one, selects the existing item, and without one -1
                    // is passed to GetListItem; for New the looked-up item is discarded and
                    // replaced by the added one.
                    var itemId = Shared.TryParse<int>(values.Where(pair => pair.mVal1 == "ID").Select(pair => Shared.ToString(pair.mVal2)).FirstOrDefault());
                    var item = Shared.GetListItem(spList, itemId == null ? -1 : itemId.Value);

                    // ID selects the item but is left out of the values written, so it is never
                    // set as a field.
                    var valuesWithoutId = values.Where(it3 => it3.mVal1 != "ID").ToArray();

                    // An action other than New, Update or Delete matches no case, changes nothing
                    // and adds no ID.
                    switch (action)
                    {
                        case SPSListUpdateType.New:
                            item = Threading.List.ItemAdd(ref spList, valuesWithoutId);
                            changedIds.Add(item.ID);
                            break;
                        case SPSListUpdateType.Update:
                            Threading.List.ItemUpdate(ref item, valuesWithoutId);
                            changedIds.Add(item.ID);
                            break;
                        case SPSListUpdateType.Delete:
                            // The ID is read before the call because item is passed by ref and may
                            // be replaced or unusable after the deletion.
                            var deletedId = item.ID;
                            Threading.List.ItemDelete(ref item);
                            changedIds.Add(deletedId);
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                // The first failing change fails the call; the log names the ids changed before it.
                Shared.LogOSWriteError("Changes done before the failure: " + string.Join(", ", changedIds) + ".", ex);
                // Changes applied before the failure are not undone here.
                throw;
            }
            // The result holds one ID per applied change, in the order the changes were applied.
            return changedIds.Select(it => it.ToString()).ToArray();
        }

        //GetListItems(GuidString)*Item's¦FieldInternalName¦FileValueItem's¦FieldInternalName¦FileValue...
        private string[] GetListItems(string[] parameters)
        {
            SPList spList = Shared.GetList(mSPWeb, Shared.TryParse<Guid>(parameters[0]).Value);
            Dictionary<string, SPFieldType> listFields = GetListFields(spList.ID).ToDictionary(p => p.mVal1, el => el.mVal2);
            // Each item becomes its ID, delimiter level 1, then one entry per list field joined by
            // level 2, each entry being the internal name, level 3 and the Base64 value; item 7
            // with fields Title and Author gives 7 D1 Title D3 v1 D2 Author D3 v2. These levels
            // differ from the ones ItemsAddUpdateDelete reads.
            return Shared.GetListItems(spList).Select(it => it.ID.ToString() + Shared.GetDelimiter(1) + Shared.ArrayToString(listFields.Select(it3 => it3.Key + Shared.GetDelimiter(3) + RemoteCallerFunctions.GetListItemStringValueBase64FromObject(it3.Value, it[it3.Key])).ToArray(), Shared.GetDelimiter(2))).ToArray();
        }

        public void Dispose()
        {
            // Releases both the site and the web opened in the constructor.
            Shared.DisposeSiteAndWebs(mSPSite, mSPWeb);
        }

        /// <summary>
        /// Every entry in mDelegates must have this shape: a string array in and a string array
        /// out.
        /// </summary>
        private delegate string[] TemplateClientFunction(string[] parameters);
    }
}
