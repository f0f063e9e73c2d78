/*
 * Wraps SharePoint writes. Parameter types copy values onto custom actions and web.config
 * modifications, and Threading retries updates that fail with conflicts. TryUpdate returns the
 * failure instead of throwing, and the Update overloads throw it. The List helpers reopen site and
 * web by stored IDs on every try, reload the list or item, apply field name/value pairs, and loop
 * on a "save conflict" message, handing the reloaded object back through the ref parameter.
 */
namespace JalroVan {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Security.Principal;
    using System.Security;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using System.Runtime.InteropServices;
    using System.Web.UI;
    using System.Threading;
    using System.Web.UI.WebControls;

    public struct SPUserCustomActionParam
    {
        public string CommandUIExtension { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public string ImageUrl { get; set; }
        public string Location { get; set; }
        public string Name { get; set; }
        public string RegistrationId { get; set; }
        public SPUserCustomActionRegistrationType RegistrationType { get; set; }
        public SPBasePermissions Rights { get; set; }
        public string ScriptBlock { get; set; }
        public string ScriptSrc { get; set; }
        public int Sequence { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }

        public void Fill(SPUserCustomAction spUserCustomAction)
        {
            // A null string leaves the target property unchanged, while an empty string does
            // overwrite it.
            if (CommandUIExtension != null) spUserCustomAction.CommandUIExtension = CommandUIExtension;
            if (Description != null) spUserCustomAction.Description = Description;
            if (Group != null) spUserCustomAction.Group = Group;
            if (ImageUrl != null) spUserCustomAction.ImageUrl = ImageUrl;
            if (Location != null) spUserCustomAction.Location = Location;
            if (Name != null) spUserCustomAction.Name = Name;
            if (RegistrationId != null) spUserCustomAction.RegistrationId = RegistrationId;
            // RegistrationType, Rights and Sequence have no null check, so a param that leaves
            // them unset writes their default values onto the action.
            spUserCustomAction.RegistrationType = RegistrationType;
            spUserCustomAction.Rights = Rights;
            if (ScriptBlock != null) spUserCustomAction.ScriptBlock = ScriptBlock;
            if (ScriptSrc != null) spUserCustomAction.ScriptSrc = ScriptSrc;
            spUserCustomAction.Sequence = Sequence;
            if (Title != null) spUserCustomAction.Title = Title;
            if (Url != null) spUserCustomAction.Url = Url;
        }
    }

    /// <summary>
    /// Unlike the custom action param, Fill copies every property, nulls included.
    /// </summary>
    public class SPWebConfigModificationParam
    {
        /// <summary>
        /// Readonly, so every modification made through this type gets the same owner.
        /// </summary>
        public readonly string Owner = "SHAREPOINT\\System";
        public string Name { get; set; }
        public string Path { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModification.SPWebConfigModificationType Type { get; set; }
        public string Value { get; set; }

        public void Fill(SPWebConfigModification spWebConfigModification)
        {
            spWebConfigModification.Name = Name;
            spWebConfigModification.Owner = Owner;
            spWebConfigModification.Path = Path;
            spWebConfigModification.Sequence = Sequence;
            spWebConfigModification.Type = Type;
            spWebConfigModification.Value = Value;
        }
    }

    public enum ListDialogType { New, Edit, Disp, Error }
    public enum LicenseType { None, Trial, Full }
    public enum WebServiceReference { RemoteCaller }
    public enum WorkflowType { Site, List, ContentType }

    public static class Threading
    {
        /// <summary>
        /// Repeats codeToRun while it throws an SPException whose message contains "conflict",
        /// waiting 100 ms between tries. The 11th conflict is returned instead of thrown, about 1.1
        /// s in all. Any other SPException is returned at once; non-SP exceptions propagate.
        /// </summary>
        public static Exception TryUpdate(Action codeToRun)
        {
            int lErrorHandle = 0;
            while (true)
            {
                try
                {
                    codeToRun.Invoke();
                }
                catch (SPException e)
                {
                    // The check is a case-insensitive substring match on "conflict", broader than
                    // the "save conflict" text the List helpers look for.
                    if (e.Message.ToLower().Contains("conflict"))
                    {
                        // The sleep comes before the limit check, so the last conflict also waits
                        // 100 ms before it is returned.
                        Thread.Sleep(100);
                        if (++lErrorHandle > 10) return e;
                        continue;
                    }
                    return e;
                }
                // Reached only when codeToRun finishes without an exception, which ends the loop
                // with a null result.
                break;
            }
            return null;
        }

        public static void Update(SPView spObject)
        {
            // A failure that TryUpdate reports is thrown to the caller.
            Exception lException = TryUpdate(() => spObject.Update());
            if (lException != null) throw lException;
        }

        /// <summary>
        /// Works like the SPView overload.
        /// </summary>
        public static void Update(SPList spObject)
        {
            Exception lException = TryUpdate(() => spObject.Update());
            if (lException != null) throw lException;
        }

        public static class List
        {
            public static SPListItem ItemAdd(ref SPList spList, ValuesGroup<string, object>[] fields)
            {
                // The IDs are taken before the loop because the ref argument is replaced with a
                // list from a web that each try opens anew.
                Guid lSiteId = spList.ParentWeb.Site.ID;
                Guid lWebId = spList.ParentWeb.ID;
                Guid lListId = spList.ID;
                SPListItem lSPListItem = null;

                while (true)
                {
                    // Site and web are opened again on every try and disposed when it ends.
                    using (SPSite lSPSite = Shared.GetSite(lSiteId))
                    using (SPWeb lSPWeb = Shared.GetWeb(lSPSite, lWebId))
                    {
                        // Permits updates on this web object without the request's security
                        // validation.
                        lSPWeb.AllowUnsafeUpdates = true;
                        spList = lSPWeb.Lists[lListId];
                        // On a retry the already created item is reloaded by ID from the reopened
                        // web, so it is not added a second time.
                        if (lSPListItem != null && spList.Items.Cast<SPListItem>().Select(it => it.ID).Contains(lSPListItem.ID))
                            lSPListItem = spList.Items.Cast<SPListItem>().Where(it => it.ID == lSPListItem.ID).FirstOrDefault();
                        if (lSPListItem == null)
                            lSPListItem = spList.Items.Add();
                        // The pairs are applied again on every try, so a reloaded item gets the
                        // values too: each field named by mVal1 is set to mVal2.
                        for (int i = 0; i < fields.Length; i++) lSPListItem[fields[i].mVal1] = fields[i].mVal2;
                        // The item update sits outside the try, so any SPException it throws
                        // reaches the caller. Only the list update retries.
                        lSPListItem.Update();
                        try
                        {
                            // Only a "save conflict" SPException on the list update retries, with
                            // no limit; other SPExceptions are thrown to the caller.
                            spList.Update();
                        }
                        catch (SPException e)
                        {
                            if (e.Message.ToLower().Contains("save conflict"))
                            {
                                Thread.Sleep(100);
                                continue;
                            }
                            throw;
                        }
                    }
                    break;
                }
                // Returns the item from the last try, whose web has already been disposed.
                return lSPListItem;
            }


            public static void ItemUpdate(ref SPListItem spListItem, ValuesGroup<string, object>[] fields)
            {
                Guid lSiteId = spListItem.ParentList.ParentWeb.Site.ID;
                Guid lWebId = spListItem.ParentList.ParentWeb.ID;
                Guid lListId = spListItem.ParentList.ID;
                // The ID is captured so the item can be found again in each freshly opened web.
                int listItemId = spListItem.ID;

                while (true)
                {
                    using (SPSite lSPSite = Shared.GetSite(lSiteId))
                    using (SPWeb lSPWeb = Shared.GetWeb(lSPSite, lWebId))
                    {
                        lSPWeb.AllowUnsafeUpdates = true;
                        SPList lSPList = lSPWeb.Lists[lListId];
                        // Finds the item by scanning all list items for the stored ID.
                        spListItem = lSPList.Items.Cast<SPListItem>().Where(it => it.ID == listItemId).FirstOrDefault();
                        // When the item is gone, the loop ends quietly and the ref argument is
                        // left null.
                        if (spListItem == null) break;
                        
                        for (int i = 0; i < fields.Length; i++) spListItem[fields[i].mVal1] = fields[i].mVal2;
                        try
                        {
                            // A "save conflict" retries with no limit; other SPExceptions are
                            // thrown to the caller.
                            spListItem.Update();
                        }
                        catch (SPException e)
                        {
                            if (e.Message.ToLower().Contains("save conflict"))
                            {
                                Thread.Sleep(100);
                                continue;
                            }
                            throw;
                        }
                    }
                    break;
                }
            }

            public static void ItemDelete(ref SPListItem spListItem)
            {
                Guid lSiteId = spListItem.ParentList.ParentWeb.Site.ID;
                Guid lWebId = spListItem.ParentList.ParentWeb.ID;
                int listItemId = spListItem.ID;
                Guid lListId = spListItem.ParentList.ID;

                while (true)
                {
                    using (SPSite lSPSite = Shared.GetSite(lSiteId))
                    using (SPWeb lSPWeb = Shared.GetWeb(lSPSite, lWebId))
                    {
                        lSPWeb.AllowUnsafeUpdates = true;
                        SPList lSPList = lSPWeb.Lists[lListId];
                        spListItem = lSPList.Items.Cast<SPListItem>().Where(it => it.ID == listItemId).FirstOrDefault();
                        // If a previous try already deleted the item, it is not found here and the
                        // method ends without error.
                        if (spListItem == null) break;
                        // The delete is applied through the Items collection, and the list update
                        // that follows is what retries on a save conflict.
                        lSPList.Items.DeleteItemById(spListItem.ID);
                        try
                        {
                            lSPList.Update();
                        }
                        catch (SPException e)
                        {
                            if (e.Message.ToLower().Contains("save conflict"))
                            {
                                Thread.Sleep(100);
                                continue;
                            }
                            throw;
                        }
                    }
                    break;
                }
            }
        }
    }
}
