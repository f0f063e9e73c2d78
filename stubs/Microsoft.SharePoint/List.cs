// Stand-in for SharePoint 2010's lists: list templates from the features' list definitions,
// lists with their fields, and items that get ID, Created, Modified, Author and Editor as
// SharePoint sets them. Items live in memory; an item handle keeps its own copy of the values
// until Update writes them back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Invalid = 0,
        Integer = 1,
        Text = 2,
        Note = 3,
        DateTime = 4,
        Counter = 5,
        Choice = 6,
        Lookup = 7,
        Boolean = 8,
        Number = 9,
        Currency = 10,
        URL = 11,
        Computed = 12,
        Guid = 14,
        File = 18,
        Attachments = 19,
        User = 20,
        ModStat = 23,
        ContentTypeId = 25,
    }

    public enum SPBaseType
    {
        GenericList = 0,
        DocumentLibrary = 1,
    }

    public enum SPFileSystemObjectType
    {
        Invalid = -1,
        File = 0,
        Folder = 1,
        Web = 2,
    }

    public sealed class SPListTemplate
    {
        public string InternalName { get; internal set; }
        public Guid FeatureId { get; internal set; }
        public SPBaseType BaseType { get; internal set; }
        internal SPField[] mFields;
    }

    public sealed class SPField
    {
        internal SPField(string internalName, string title, SPFieldType type, bool readOnlyField)
        {
            InternalName = internalName;
            Title = title;
            Type = type;
            ReadOnlyField = readOnlyField;
        }

        public string InternalName { get; private set; }
        public string StaticName { get { return InternalName; } }
        public string Title { get; set; }
        public SPFieldType Type { get; private set; }
        public bool ReadOnlyField { get; private set; }

        /// <summary>
        /// Update does nothing in this stub. A changed Title already holds, because every Fields
        /// call wraps the same list of field objects, whereas SharePoint keeps the change only
        /// after Update.
        /// </summary>
        public void Update()
        {
        }
    }

    public sealed class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly List<SPField> mFields;

        internal SPFieldCollection(List<SPField> fields)
        {
            mFields = fields;
        }

        /// <summary>
        /// Finds a field by internal name, then by title.
        /// </summary>
        public SPField this[string strDisplayName]
        {
            get
            {
                var field = mFields.FirstOrDefault(it => it.InternalName == strDisplayName) ?? mFields.FirstOrDefault(it => it.Title == strDisplayName);
                if (field == null)
                    throw new ArgumentException("Value does not fall within the expected range.");
                return field;
            }
        }

        public string AddFieldAsXml(string strXml)
        {
            var element = XElement.Parse(strXml);
            var field = new SPField((string)element.Attribute("Name"), (string)element.Attribute("DisplayName"), (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)element.Attribute("Type")), false);
            lock (SPFarm.mSync)
            {
                mFields.Add(field);
            }
            return field.InternalName;
        }

        public IEnumerator<SPField> GetEnumerator()
        {
            lock (SPFarm.mSync)
            {
                return mFields.ToList().GetEnumerator();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb mWeb;

        internal SPListCollection(SPWeb web)
        {
            mWeb = web;
        }

        public SPList this[Guid uniqueID]
        {
            get { return GetList(uniqueID, true); }
        }

        public SPList GetList(Guid uniqueID, bool fetchMetadata)
        {
            var list = this.FirstOrDefault(it => it.ID == uniqueID);
            if (list == null)
                throw new SPException("List does not exist.");
            return list;
        }

        public SPList TryGetList(string listTitle)
        {
            return this.FirstOrDefault(it => it.Title == listTitle);
        }

        /// <summary>
        /// Creates a list from the template: SharePoint's own fields, then the template's.
        /// </summary>
        public Guid Add(string title, string description, SPListTemplate template)
        {
            var list = new SPList(mWeb.mData, title, template);
            lock (SPFarm.mSync)
            {
                mWeb.mData.mLists.Add(list);
            }
            return list.ID;
        }

        public void Delete(Guid uniqueID)
        {
            lock (SPFarm.mSync)
            {
                mWeb.mData.mLists.Remove(GetList(uniqueID, false));
            }
        }

        public IEnumerator<SPList> GetEnumerator()
        {
            lock (SPFarm.mSync)
            {
                return mWeb.mData.mLists.ToList().GetEnumerator();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class SPList
    {
        private readonly WebData mWeb;
        private readonly List<SPField> mFields;
        internal readonly Dictionary<int, Dictionary<string, object>> mItems = new Dictionary<int, Dictionary<string, object>>();
        internal int mLastId;

        internal SPList(WebData web, string title, SPListTemplate template)
        {
            mWeb = web;
            ID = Guid.NewGuid();
            Title = title;
            BaseType = template.BaseType;
            mFields = new List<SPField>
            {
                new SPField("ID", "ID", SPFieldType.Counter, true),
                new SPField("Title", "Title", SPFieldType.Text, false),
                new SPField("LinkTitle", "Title", SPFieldType.Computed, true),
                new SPField("Created", "Created", SPFieldType.DateTime, true),
                new SPField("Modified", "Modified", SPFieldType.DateTime, true),
                new SPField("Author", "Created By", SPFieldType.User, true),
                new SPField("Editor", "Modified By", SPFieldType.User, true),
            };
            mFields.AddRange(template.mFields.Select(it => new SPField(it.InternalName, it.Title, it.Type, false)));
        }

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public SPBaseType BaseType { get; private set; }
        /// <summary>
        /// In this stub this is always false and ContentTypes is always empty, whatever the list.
        /// SharePoint reports the list's own setting and content types.
        /// </summary>
        public bool ContentTypesEnabled { get { return false; } }
        public SPContentTypeCollection ContentTypes { get { return new SPContentTypeCollection(); } }
        public SPWorkflowAssociationCollection WorkflowAssociations { get { return new SPWorkflowAssociationCollection(); } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(mFields); } }
        public SPWeb ParentWeb { get { return new SPSite(mWeb.mSite).OpenWeb(mWeb.mId); } }

        internal string RootFolderUrl
        {
            get { return mWeb.ServerRelativeUrl.TrimEnd('/') + (BaseType == SPBaseType.DocumentLibrary ? "/" : "/Lists/") + Title; }
        }

        private string FormsFolderUrl
        {
            get { return RootFolderUrl + (BaseType == SPBaseType.DocumentLibrary ? "/Forms" : ""); }
        }

        public string DefaultViewUrl { get { return FormsFolderUrl + "/AllItems.aspx"; } }
        public string DefaultDisplayFormUrl { get { return FormsFolderUrl + "/DispForm.aspx"; } }
        public string DefaultEditFormUrl { get { return FormsFolderUrl + "/EditForm.aspx"; } }

        public SPListItemCollection Items
        {
            get
            {
                lock (SPFarm.mSync)
                {
                    return new SPListItemCollection(this, mItems.OrderBy(it => it.Key).Select(it => new SPListItem(this, it.Key, it.Value)).ToArray());
                }
            }
        }

        /// <summary>
        /// The stand-in makes no folders.
        /// </summary>
        public SPListItemCollection Folders
        {
            get { return new SPListItemCollection(this, new SPListItem[0]); }
        }

        /// <summary>
        /// The stand-in evaluates no CAML: only the empty query of the list's root is answered.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            if (!string.IsNullOrEmpty(query.Query) || query.Folder != null)
                throw new NotSupportedException("The SharePoint stand-in evaluates no CAML queries.");
            return Items;
        }

        /// <summary>
        /// Update does nothing in this stub. A changed Title already holds on this object, while
        /// SharePoint writes list changes only on Update.
        /// </summary>
        public void Update()
        {
        }
    }

    public sealed class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList mList;
        private readonly SPListItem[] mItems;

        internal SPListItemCollection(SPList list, SPListItem[] items)
        {
            mList = list;
            mItems = items;
        }

        public int Count { get { return mItems.Length; } }

        public SPListItem this[int index]
        {
            get { return mItems[index]; }
        }

        /// <summary>
        /// A new item, stored in the list by its first Update.
        /// </summary>
        public SPListItem Add()
        {
            return new SPListItem(mList, 0, new Dictionary<string, object>());
        }

        public SPListItem GetItemById(int id)
        {
            var item = mItems.FirstOrDefault(it => it.ID == id);
            if (item == null)
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        public void DeleteItemById(int id)
        {
            lock (SPFarm.mSync)
            {
                if (!mList.mItems.Remove(GetItemById(id).ID))
                    throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            }
        }

        public IEnumerator<SPListItem> GetEnumerator()
        {
            return ((IEnumerable<SPListItem>)mItems).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return mItems.GetEnumerator();
        }
    }

    public sealed class SPListItem
    {
        private readonly SPList mList;
        private readonly Dictionary<string, object> mValues;

        internal SPListItem(SPList list, int id, Dictionary<string, object> values)
        {
            mList = list;
            ID = id;
            mValues = new Dictionary<string, object>(values);
        }

        public int ID { get; private set; }
        public string Title { get { return this["Title"] as string; } }
        public SPList ParentList { get { return mList; } }
        public SPFolder Folder { get { return null; } }
        public SPFileSystemObjectType FileSystemObjectType { get { return SPFileSystemObjectType.File; } }
        public string Url { get { return mList.RootFolderUrl.TrimStart('/') + "/" + ID + "_.000"; } }
        public SPWorkflowCollection Workflows { get { return new SPWorkflowCollection(); } }

        public object this[string fieldName]
        {
            get
            {
                var field = mList.Fields[fieldName];
                if (field.InternalName == "ID")
                    return ID;
                object value;
                mValues.TryGetValue(field.InternalName == "LinkTitle" ? "Title" : field.InternalName, out value);
                return value;
            }
            set
            {
                mValues[mList.Fields[fieldName].InternalName] = value;
            }
        }

        /// <summary>
        /// Stores the values; a new item gets its ID, Created and Author here, and every update
        /// sets Modified and Editor to now and the user the code runs as.
        /// </summary>
        public void Update()
        {
            Store(true);
        }

        /// <summary>
        /// Stores the values without touching Modified and Editor.
        /// </summary>
        public void SystemUpdate()
        {
            Store(false);
        }

        private void Store(bool isSetModified)
        {
            var now = DateTime.Now;
            var loginName = SPUser.CurrentLoginName();
            var user = loginName == null ? null : SPFarm.Local.GetUser(loginName);
            var userValue = user == null ? null : user.ID + ";#" + user.Name;
            lock (SPFarm.mSync)
            {
                if (ID == 0)
                {
                    ID = ++mList.mLastId;
                    if (!mValues.ContainsKey("Created"))
                        mValues["Created"] = now;
                    if (!mValues.ContainsKey("Author"))
                        mValues["Author"] = userValue;
                    isSetModified = true;
                }
                else if (!mList.mItems.ContainsKey(ID))
                {
                    throw new SPException("Item does not exist. It may have been deleted by another user.");
                }
                if (isSetModified)
                {
                    mValues["Modified"] = now;
                    mValues["Editor"] = userValue;
                }
                mList.mItems[ID] = new Dictionary<string, object>(mValues);
            }
        }
    }

    public sealed class SPQuery
    {
        public string Query { get; set; }
        public SPFolder Folder { get; set; }
    }

    public sealed class SPView
    {
        public Guid ID { get; private set; }
        public string Query { get; set; }

        /// <summary>
        /// Does nothing in this stub, so a changed Query is not stored anywhere. SharePoint saves
        /// the view on Update.
        /// </summary>
        public void Update()
        {
        }
    }

    /// <summary>
    /// The stand-in keeps no files: a folder has no subfolders or files and does not exist.
    /// </summary>
    public sealed class SPFolder
    {
        public bool Exists { get { return false; } }
        public IEnumerable<SPFolder> SubFolders { get { return new SPFolder[0]; } }
        public IEnumerable<SPFile> Files { get { return new SPFile[0]; } }
    }

    public sealed class SPFile
    {
        public string Name { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public bool Exists { get { return false; } }

        public Stream OpenBinaryStream()
        {
            // Always throws in this stub, because no file content is kept. SharePoint returns a
            // stream of the file's content.
            throw new FileNotFoundException(ServerRelativeUrl);
        }
    }

    public sealed class SPContentTypeId
    {
        private readonly string mValue;

        public SPContentTypeId(string id)
        {
            mValue = id;
        }

        public override string ToString()
        {
            return mValue;
        }
    }

    public sealed class SPContentType
    {
        public SPContentTypeId Id { get; private set; }
        public SPWorkflowAssociationCollection WorkflowAssociations { get { return new SPWorkflowAssociationCollection(); } }
    }

    public sealed class SPContentTypeCollection : List<SPContentType>
    {
    }
}
