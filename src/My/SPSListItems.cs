/*
 * Wraps a remote list's items, fetched through RemoteCallerServerFunctions, as SPSListItem
 * objects. The item array loads on first use and is reloaded after each add or remove. Adds and
 * deletes go out as typed updates in groups produced by Shared.SplitElements with size 100, one
 * ItemsAddUpdateDelete call per group; item writes go through UpdateBatch, which then refetches
 * that item's values. Failures are logged and return empty arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace My {
	public class SPSListItemCollection : IEnumerable<SPSListItem> {
		public SPSList Parent { get; private set; }

		internal SPSServiceInfo mSPSServiceInfo;
		SPSListItem[] mSPSListItems;

		SPSListItem[] mItems {
			get {
				if (mSPSListItems == null) {
					RefreshItems();
				}
				return mSPSListItems;
			}
		}

		internal SPSListItemCollection(SPSServiceInfo spsServiceInfo, SPSList parent) {
			this.Parent = parent;
			mSPSServiceInfo = spsServiceInfo;
		}

		public SPSListItem[] AddRange(ValuesGroup<string, object>[][] items) {
			try {
				var result = Shared.SplitElements(items.Select(it => new ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]> { mVal1 = SPSListUpdateType.New, mVal2 = it }).ToArray(), 100).Select(
					it => new RemoteCallerServerFunctions(mSPSServiceInfo).ItemsAddUpdateDelete(this.Parent.ID, it)
				).ToArray();
				var ids = result.SelectMany(it => it).ToArray();
				RefreshItems();
				// Join keeps the reloaded items whose ID came back from the server, in
				// reloaded-list order; an ID repeated in ids repeats its item.
				return mItems.Join(ids, listItem => listItem.ID, resultId => resultId, (listItem, resultId) => listItem).ToArray();
			}
			catch(Exception ex) { Shared.LogOSWriteError("Error during adding items to list.", ex); }
			// Any exception, including one from a later batch, is logged and yields an empty
			// array, even though earlier batches may already have been applied.
			return new SPSListItem[0];
		}

		public int[] RemoveRange(SPSListItem[] items) {
			try {
				var result = Shared.SplitElements(items.Select(it => new ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]> { mVal1 = SPSListUpdateType.Delete, mVal2 = new ValuesGroup<string, object>[] { new ValuesGroup<string, object> { mVal1 = "ID", mVal2 = it.ID } } }).ToArray(), 100).Select(
					it => new RemoteCallerServerFunctions(mSPSServiceInfo).ItemsAddUpdateDelete(this.Parent.ID, it)
				).ToArray();
				var ids = result.SelectMany(it => it).ToArray();
				RefreshItems();
				return ids;
			}
			catch(Exception ex) { Shared.LogOSWriteError("Error during removing items from list.", ex); }
			return new int[0];
		}

		public void RefreshItems() {
			// The first value of each returned pair is ignored here; the second is the item's
			// field dictionary.
			mSPSListItems = new RemoteCallerServerFunctions(mSPSServiceInfo).GetListItems(this.Parent.ID).Select(listItem => new SPSListItem(this.Parent, listItem.mVal2)).ToArray();
		}

		public IEnumerator<SPSListItem> GetEnumerator() {
			return mItems.AsEnumerable().GetEnumerator();
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return this.mItems.GetEnumerator();
		}
	}

	public class SPSListItem {
		public SPSList ParentList { get { return this.Parent; } }
		public SPSList Parent { get; private set; }
		public int ID { get; private set; }
		internal SPSListItem(SPSList parent, Dictionary<string, object> values) {
			mSPSServiceInfo = parent.mSPSServiceInfo;
			this.Parent = parent;
			// The values must hold an "ID" entry that is a boxed int, or the constructor throws.
			ID = (int)values["ID"];
			mValues = values;
		}

		SPSServiceInfo mSPSServiceInfo;
		Dictionary<string, object> mValues;

		public bool ContainField(string fieldName) {
			return this.mValues.Keys.Contains(fieldName);
		}

		public object this[string fieldName] {
			get {
				if(!this.mValues.Keys.Contains(fieldName)) { return null; }
				return this.mValues[fieldName];
			}
			// Assigning sends a one-field update to the server at once, one call per assignment.
			set { this.UpdateBatch(new ValuesGroup<string, object>[] { new ValuesGroup<string, object> { mVal1 = fieldName, mVal2 = value } }); }
		}

		public int[] UpdateBatch(ValuesGroup<string, object>[] updates) {
			try {
				// Duplicate field names make ToDictionary throw, which ends in the logged empty
				// result; any caller-given ID is overwritten with this item's ID as a string.
				var fieldValues = updates.ToDictionary(p => p.mVal1, el => el.mVal2); fieldValues["ID"] = ID.ToString();
				updates = fieldValues.Select(it => new ValuesGroup<string, object> { mVal1 = it.Key, mVal2 = it.Value }).ToArray();
				var result = new RemoteCallerServerFunctions(mSPSServiceInfo).ItemsAddUpdateDelete(this.Parent.ID, new ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]>[] {
					new ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]> { mVal1 = SPSListUpdateType.Update, mVal2 = updates }});
				// The whole list is fetched again and the entry whose first value equals ID is
				// kept; with no match, mValues becomes null.
				this.mValues = new RemoteCallerServerFunctions(mSPSServiceInfo).GetListItems(this.Parent.ID).Where(it => it.mVal1 == ID).Select(it => it.mVal2).FirstOrDefault();
				return result;
			}
			catch(Exception ex) { Shared.LogOSWriteError("Error during updating items in list.", ex); }
			return new int[0];
		}
	}
}
