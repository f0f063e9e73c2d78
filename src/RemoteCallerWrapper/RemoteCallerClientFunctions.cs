/*
 * Runs a named list operation against one SharePoint web and returns its result as a string array.
 * The static CallFunctionByName opens the site and web by their GUIDs, builds a name-to-delegate
 * table from the new instance, invokes the matching handler and disposes the site and web when the
 * call returns. Handlers read their arguments from the parameters array and encode rows with
 * delimiters from Shared.GetDelimiter, passing field values as Base64 strings through
 * RemoteCallerFunctions. Every handler materializes its result with ToArray, so nothing is read
 * from the web after it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using JalroVan;

namespace RemoteCallerWrapper {
	public class RemoteCallerClientFunctions : IDisposable {
		#region Variables
		private SPSite mSPSite;
		private SPWeb mSPWeb;
		/// <summary>
		/// Maps function names to handler delegates; the constructor replaces this initial
		/// dictionary with the one returned by Shared.GetDelegates.
		/// </summary>
		private Dictionary<String, TemplateClientFunction> mDelegates = new Dictionary<String, TemplateClientFunction>();
		#endregion
		#region Constructors
		private RemoteCallerClientFunctions(Guid siteGuid, Guid webGuid) {
			mSPSite = Shared.GetSite(siteGuid);
			mSPWeb = Shared.GetWeb(mSPSite, webGuid);
			mDelegates = Shared.GetDelegates<TemplateClientFunction>(this);
		}
		#endregion
		#region Outer service-related functions
		public static String[] CallFunctionByName(Guid siteGuid, Guid webGuid, String functionName, String[] parameters) {
			using (var inner = new RemoteCallerClientFunctions(siteGuid, webGuid)) {
				return inner.CallFunctionByName(functionName, parameters);
			}
		}
		#endregion
		#region Function template
		delegate String[] TemplateClientFunction(String[] parameters);
		String[] CallFunctionByName(String functionName, String[] parameters) {
			// An unknown function name throws KeyNotFoundException from the dictionary indexer.
			return mDelegates[functionName](parameters);
		}
		String[] GetLists(String[] parameters) {
			// Each row is the list GUID and the title joined by delimiter level 1; the parameters
			// are not read.
			return mSPWeb.Lists.Cast<SPList>().Select(it => it.ID.ToString() + Shared.GetDelimiter(1) + it.Title).ToArray();
		}
		String[] GetListFields(String[] parameters) {
			// parameters[0] is the list GUID; each row is a field's internal name and its
			// SPFieldType name joined by delimiter level 1.
			return GetListFields(Shared.TryParse<Guid>(parameters[0]).Value).Select(it => it.mVal1 + Shared.GetDelimiter(1) + it.mVal2.ToString()).ToArray();
		}
		ValuesGroup<String, SPFieldType>[] GetListFields(Guid listGuid) {
			return Shared.GetList(mSPWeb, listGuid).Fields.Cast<SPField>().Select(it => new ValuesGroup<String, SPFieldType> { mVal1 = it.InternalName, mVal2 = it.Type }).ToArray();
		}
		String[] ItemsAddUpdateDelete(String[] parameters) {
			var spList = Shared.GetList(mSPWeb, Shared.TryParse<Guid>(parameters[0]).Value);
			var spListFields = GetListFields(spList.ID).ToDictionary(p => p.mVal1, el => el.mVal2);
			// parameters[1] holds the changes. It is split on delimiter 1 into entries, and each
			// entry is split on delimiter 2 into the update type and its field pairs. The pairs
			// are split on delimiter 3, and each pair on delimiter 4 into an internal field name
			// and a Base64 value decoded by that field's type. This parsing runs before the try
			// block, so an unknown field name or a malformed entry throws to the caller before any
			// change is made.
			var spListUpdateType = parameters[1].Split(new String[] { Shared.GetDelimiter(1) }, StringSplitOptions.None)
				.Select(it => new { it, itSpl = it.Split(new String[] { Shared.GetDelimiter(2) }, StringSplitOptions.None) })
				.Select(
				e => {
					var p = new ValuesGroup<SPSListUpdateType, ValuesGroup<String, Object>[]>();
					p.mVal1 = Shared.TryParse<SPSListUpdateType>(e.itSpl[0]).Value;
					var pairs = e.itSpl[1].Split(new String[] { Shared.GetDelimiter(3) }, StringSplitOptions.None)
					.Select(it3 => new { it3, it3Spl = it3.Split(new String[] { Shared.GetDelimiter(4) }, StringSplitOptions.None) })
					.Select(split => new { split, fieldName = split.it3Spl[0] })
					.Select(
					named => new ValuesGroup<String, Object> {
						mVal1 = named.fieldName,
						mVal2 = RemoteCallerFunctions.GetListItemObjectValueFromStringBase64(spListFields[named.fieldName], named.split.it3Spl[1])
					});
					p.mVal2 = pairs.ToArray();
					return p;
				})
				.ToArray();
			// Holds the ID of each item added, updated or deleted, in the order the entries were
			// applied.
			var changedIds = new List<Int32>();
			try {
				// Any exception stops the remaining entries and is swallowed, so the caller
				// receives only the IDs changed before the failure.
				Array.ForEach(spListUpdateType,
					it => {
						var spListItems = Shared.GetListItems(spList);
						// The "ID" pair, if present, is decoded by the list's ID field type,
						// turned back to text and parsed as an integer; with no ID pair the lookup
						// below is given -1.
						var parsedId = Shared.TryParse<Int32>(it.mVal2.Where(pair => pair.mVal1 == "ID").Select(pair => Shared.ToString<Object>(pair.mVal2)).FirstOrDefault());
						var spItem = Shared.GetListItem(spListItems, parsedId ?? -1);
						// The ID pair only selects the item and is never written as a field value.
						var vPairs = it.mVal2.Where(it3 => it3.mVal1 != "ID").ToArray();
						var update = it.mVal1;
						switch(update) {
							case SPSListUpdateType.New:
								// New ignores the looked-up item and records the ID of the added
								// one.
								spItem = JalroVan.Threading.List.ItemAdd(ref spList, vPairs);
								changedIds.Add(spItem.ID);
								break;
							case SPSListUpdateType.Update:
								JalroVan.Threading.List.ItemUpdate(ref spItem, vPairs);
								changedIds.Add(spItem.ID);
								break;
							case SPSListUpdateType.Delete:
								// The ID is read before ItemDelete, so the recorded value does not
								// depend on spItem after the delete call.
								var itemId = spItem.ID;
								JalroVan.Threading.List.ItemDelete(ref spItem);
								changedIds.Add(itemId);
								break;
						}
					});
			} catch {
			}
			return changedIds.Select(it => it.ToString()).ToArray();
		}
		String[] GetListItems(String[] parameters) {
			var spList = Shared.GetList(mSPWeb, Shared.TryParse<Guid>(parameters[0]).Value);
			var spListFields = GetListFields(spList.ID).ToDictionary(p => p.mVal1, el => el.mVal2);
			// Each row is the item ID, then delimiter 1, then one entry per list field made of the
			// field name, delimiter 3 and the Base64 value, with the entries joined by delimiter
			// 2.
			return Shared.GetListItems(spList)
				.Select(it => it.ID.ToString() + Shared.GetDelimiter(1) + Shared.ArrayToString(spListFields
				.Select(it3 => it3.Key + Shared.GetDelimiter(3) + RemoteCallerFunctions.GetListItemStringValueBase64FromObject(it3.Value, it[it3.Key])).ToArray(), Shared.GetDelimiter(2)))
				.ToArray();
		}
		#endregion
		#region Implement IDisposable
		public void Dispose() {
			Shared.DisposeSiteAndWebs(mSPSite, new SPWeb[] { mSPWeb });
		}
		#endregion
	}
}
