/*
 * Client-side view of a remote list's items, read and written through RemoteCallerServerFunctions.
 * The collection loads all items on first use and reloads the whole list after each add or remove.
 * Each item holds a dictionary of field values and writes changes through UpdateBatch, which sends
 * one update and then refetches the list to refresh that item. Failures in add, remove and update
 * are logged and answered with empty arrays.
 */
namespace RemoteCallerWrapper {
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using JalroVan;

    public class SPSListItemCollection : IEnumerable<SPSListItem>
    {
        internal SPSServiceInfo mSPSServiceInfo;
        private SPSListItem[] mSPSListItems;

        public SPSList Parent { get; private set; }

        /// <summary>
        /// Loads on first access, then serves the cached array until RefreshItems runs again.
        /// </summary>
        private SPSListItem[] mItems
        {
            get
            {
                if (mSPSListItems == null) RefreshItems();
                return mSPSListItems;
            }
        }

        internal SPSListItemCollection(SPSServiceInfo spsServiceInfo, SPSList parent)
        {
            Parent = parent;
            mSPSServiceInfo = spsServiceInfo;
        }

        public SPSListItem[] AddRange(ValuesGroup<string, object>[][] items)
        {
            try
            {
                // Each row becomes a New operation, the rows are grouped by Shared.SplitElements
                // with 100, and each group goes out in one ItemsAddUpdateDelete call, with the
                // returned IDs concatenated.
                int[] lItemIDs = Shared.SplitElements(items.Select(it => new ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]>() { mVal1 = SPSListUpdateType.New, mVal2 = it }).ToArray(), 100)
                            .SelectMany(chunk => new RemoteCallerServerFunctions(mSPSServiceInfo).ItemsAddUpdateDelete(Parent.ID, chunk)).ToArray();
                RefreshItems();
                // Join follows the refreshed list's order, not the request order, and drops any
                // returned ID not found in the list.
                return mItems.Join(lItemIDs, listItem => listItem.ID, resultId => resultId, (listItem, resultId) => listItem).ToArray();
            }
            catch (Exception e) { Shared.LogOSWriteError("Error during adding items to list.", e); }
            // Reached only after an exception, and groups already sent before it stay on the
            // server.
            return new SPSListItem[0];
        }

        public int[] RemoveRange(SPSListItem[] items)
        {
            try
            {
                // A delete sends only the item's ID under the "ID" field.
                int[] lItemIDs = Shared.SplitElements(items.Select(it => new ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]>() { mVal1 = SPSListUpdateType.Delete, mVal2 = new[] { new ValuesGroup<string, object>() { mVal1 = "ID", mVal2 = it.ID } } }).ToArray(), 100)
                            .SelectMany(chunk => new RemoteCallerServerFunctions(mSPSServiceInfo).ItemsAddUpdateDelete(Parent.ID, chunk)).ToArray();
                RefreshItems();
                // Returns the server's IDs as given, without checking them against the refreshed
                // list.
                return lItemIDs;
            }
            catch (Exception e) { Shared.LogOSWriteError("Error during removing items from list.", e); }
            return new int[0];
        }

        public void RefreshItems()
        {
            // Replaces the cache with fresh SPSListItem objects built from each entry's field
            // dictionary.
            mSPSListItems = new RemoteCallerServerFunctions(mSPSServiceInfo).GetListItems(Parent.ID)
                .Select(listItem => new SPSListItem(Parent, listItem.mVal2)).ToArray();
        }

        #region IEnumerable members implementation
        public IEnumerator<SPSListItem> GetEnumerator()
        {
            return mItems.AsEnumerable().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return mItems.GetEnumerator();
        }
        #endregion
    }

    public class SPSListItem
    {
        private SPSServiceInfo mSPSServiceInfo;
        private Dictionary<string, object> mValues;

        public SPSList ParentList { get { return Parent; } }
        public SPSList Parent { get; private set; }
        public int ID { get; private set; }

        internal SPSListItem(SPSList parent, Dictionary<string, object> values)
        {
            mSPSServiceInfo = parent.mSPSServiceInfo;
            Parent = parent;
            // The cast needs the "ID" value to be a boxed int, and a missing key throws.
            ID = (int)values["ID"];
            mValues = values;
        }

        public bool ContainField(string fieldName)
        {
            return mValues.Keys.Contains(fieldName);
        }

        public object this[string fieldName]
        {
            get
            {
                // A missing field and a null value both give null, and only ContainField tells
                // them apart.
                if (!mValues.Keys.Contains(fieldName)) return null;
                return mValues[fieldName];
            }
            set
            {
                // Every single assignment is a full server update plus a reload of the whole list;
                // a failed update, which UpdateBatch answers with no ids, is thrown.
                if (UpdateBatch(new[] { new ValuesGroup<string, object>() { mVal1 = fieldName, mVal2 = value } }).Length == 0)
                    throw new Exception("Error during updating items in list.");
            }
        }

        public int[] UpdateBatch(ValuesGroup<string, object>[] updates)
        {
            try
            {
                // Duplicate field names make ToDictionary throw, which is logged and answered with
                // an empty array.
                Dictionary<string, object> lUpdates = updates.ToDictionary(p => p.mVal1, el => el.mVal2);
                // The item's ID is always added as a string, replacing any "ID" entry in the
                // updates.
                lUpdates["ID"] = ID.ToString();
                updates = lUpdates.Select(it => new ValuesGroup<string, object>() { mVal1 = it.Key, mVal2 = it.Value }).ToArray();
                int[] lItemIDs = new RemoteCallerServerFunctions(mSPSServiceInfo).ItemsAddUpdateDelete(Parent.ID, new[] { new ValuesGroup<SPSListUpdateType, ValuesGroup<string, object>[]>() { mVal1 = SPSListUpdateType.Update, mVal2 = updates } });
                // Refetches every item of the list and keeps the values whose ID matches this
                // item.
                mValues = new RemoteCallerServerFunctions(mSPSServiceInfo).GetListItems(Parent.ID).Where(it => it.mVal1 == ID).Select(it => it.mVal2).FirstOrDefault();
                return lItemIDs;
            }
            catch (Exception e) { Shared.LogOSWriteError("Error during updating items in list.", e); }
            return new int[0];
        }
 
    }
}
