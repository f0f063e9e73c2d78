/*
 * Supplies shared base types and helpers for SharePoint web code.
 * UserControlWithAdditionalProperties releases the SPSite and SPWeb objects that SiteAndWebDispose
 * queued on the current thread before each load, and sends load errors to a log and an optional
 * callback. The parameter struct and class copy their values into SharePoint custom actions and
 * web.config modifications. Threading wraps updates in retries on save conflicts. On every pass it
 * reopens the site, web and list by ID, and it hands fresh objects back through ref parameters.
 * AspStaticVariablesManager keeps controls in memory under a GUID that round-trips through view
 * state.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace My
{
  public class UserControlWithAdditionalProperties : System.Web.UI.UserControl
  {
    /// <summary>
    /// Callback that receives the exception message when loading fails. If it is left null,
    /// invoking it throws, and ProcessError logs that second error.
    /// </summary>
    public Action<string> mFuncExecuteOnLoadError;
    /// <summary>
    /// Read from SPContext.Current on every access, so it reflects the request the calling thread
    /// is serving.
    /// </summary>
    public SPSite mSPSiteCurrent { get { return SPContext.Current.Site; } }
    public SPWeb mSPWebCurrent { get { return SPContext.Current.Web; } }
    public SPWebApplication mSPWebApplicationCurrent { get { return mSPSiteCurrent.WebApplication; } }
    public HttpRequest Request { get { return HttpContext.Current.Request; } }
    /// <summary>
    /// Built anew by Shared.GetPageParams on each read, so store it in a local when reading several
    /// values.
    /// </summary>
    public Dictionary<string, string> mPageParameters { get { return Shared.GetPageParams(Request); } }

    protected override void OnLoad(EventArgs e)
    {
      try {
        // Runs before base.OnLoad, so the SharePoint objects queued earlier on this thread are
        // released before this load opens new ones.
        SiteAndWebDispose.Dispose();
        base.OnLoad(e);
      } catch (Exception exception) {
        ProcessError(exception);
      }
    }

    protected void ProcessError(Exception exception)
    {
      // ThreadAbortException is skipped because Response.Redirect and Response.End raise it in
      // normal flow.
      if (!(exception is ThreadAbortException)) {
        var requestUrl = "";
        // Reading the URL may itself fail, so it is guarded and left empty, and the log entry is
        // written either way.
        try {
          requestUrl = Request.Url.AbsoluteUri;
        } catch {}
        Shared.LogOSWriteError("Load page." + Environment.NewLine + "requestUrl=" + requestUrl, exception);
        // A failure in the callback is logged separately rather than escaping from the error
        // handler.
        try {
          mFuncExecuteOnLoadError(exception.Message);
        } catch (Exception exception1) {
          Shared.LogOSWriteError("Load page. ProcessError." + Environment.NewLine + "requestUrl=" + requestUrl, exception1);
        }
      }
    }
  }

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

    /// <summary>
    /// Null strings leave the target's existing value untouched. RegistrationType, Rights and
    /// Sequence are value types and are always written, so an unset one writes its default, such as
    /// Sequence 0.
    /// </summary>
    public void Fill(SPUserCustomAction spUserCustomAction)
    {
      if (CommandUIExtension != null) { spUserCustomAction.CommandUIExtension = CommandUIExtension; }
      if (Description != null) { spUserCustomAction.Description = Description; }
      if (Group != null) { spUserCustomAction.Group = Group; }
      if (ImageUrl != null) { spUserCustomAction.ImageUrl = ImageUrl; }
      if (Location != null) { spUserCustomAction.Location = Location; }
      if (Name != null) { spUserCustomAction.Name = Name; }
      if (RegistrationId != null) { spUserCustomAction.RegistrationId = RegistrationId; }
      spUserCustomAction.RegistrationType = RegistrationType;
      spUserCustomAction.Rights = Rights;
      if (ScriptBlock != null) { spUserCustomAction.ScriptBlock = ScriptBlock; }
      if (ScriptSrc != null) { spUserCustomAction.ScriptSrc = ScriptSrc; }
      spUserCustomAction.Sequence = Sequence;
      if (Title != null) { spUserCustomAction.Title = Title; }
      if (Url != null) { spUserCustomAction.Url = Url; }
    }
  }

  public class SPWebConfigModificationParam
  {
    public readonly string Owner = "SHAREPOINT\\System";
    public string Name { get; set; }
    public string Path { get; set; }
    public uint Sequence { get; set; }
    public SPWebConfigModification.SPWebConfigModificationType Type { get; set; }
    public string Value { get; set; }

    /// <summary>
    /// Unlike SPUserCustomActionParam.Fill, this copies every member, nulls included, and always
    /// sets Owner to the fixed value.
    /// </summary>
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

  public static class Threading
  {
    /// <summary>
    /// Retries up to ten extra times, 100 ms apart, when an SPException message contains
    /// "conflict"; it returns the last exception instead of throwing. Any other SPException ends
    /// the loop and is returned at once.
    /// </summary>
    public static Exception TryUpdate(Action codeToRun)
    {
      var tryCount = 0;
      while (true) {
        try {
          codeToRun();
        } catch (SPException spException) {
          if (spException.Message.ToLower().Contains("conflict")) {
            Thread.Sleep(100);
            tryCount++;
            if (tryCount > 10) {
              return spException;
            }
            continue;
          }
          return spException;
        }
        break;
      }
      return null;
    }

    /// <summary>
    /// Throws the exception TryUpdate returns: a non-conflict SPException, or the conflict still
    /// present after the retries. Exceptions other than SPException pass straight through
    /// TryUpdate.
    /// </summary>
    public static void Update(SPView spObject) { var exception = TryUpdate(() => { spObject.Update(); }); if (exception != null) { throw exception; } }

    public static void Update(SPList spObject) { var exception = TryUpdate(() => { spObject.Update(); }); if (exception != null) { throw exception; } }

    public static class List
    {
      /// <summary>
      /// Adds an item with the given field/value pairs and returns it. On return spList refers to
      /// the list as reloaded in the last pass. Each pass reopens the site and web from the saved
      /// IDs and reloads the list, so a retry sees current data, and save-conflict retries have no
      /// limit.
      /// </summary>
      public static SPListItem ItemAdd(ref SPList spList, ValuesGroup<string, object>[] fields)
      {
        var siteId = spList.ParentWeb.Site.ID;
        var webId = spList.ParentWeb.ID;
        var listId = spList.ID;
        SPListItem resultSpListItem = null;
        while (true) {
          using (var site = Shared.GetSite(siteId)) {
            using (var web = Shared.GetWeb(site, webId)) {
              {
                web.AllowUnsafeUpdates = true;
                spList = web.Lists[listId];
                // Only on a retry: the item was already added and saved in the previous pass, so
                // it is looked up by ID in the reloaded list and reused instead of adding a second
                // item. If it is gone, a new one is added.
                if (resultSpListItem != null) {
                  if (spList.Items.Cast<SPListItem>().Select(it => it.ID).Contains(resultSpListItem.ID)) {
                    resultSpListItem = spList.Items.Cast<SPListItem>().Where(it => it.ID == resultSpListItem.ID).FirstOrDefault();
                  }
                }
                if (resultSpListItem == null) {
                  resultSpListItem = spList.Items.Add();
                }
                // Each pair sets one field: mVal1 is the key passed to the item's string indexer,
                // and mVal2 is the value.
                for (var i = 0; i < fields.Length; i++) {
                  resultSpListItem[fields[i].mVal1] = fields[i].mVal2;
                }
                resultSpListItem.Update();
                try {
                  // The retry covers only the list update; a conflict inside the item update
                  // propagates to the caller, as does any other failure of the list update.
                  spList.Update();
                } catch (SPException spException) {
                  if (spException.Message.ToLower().Contains("save conflict")) {
                    Thread.Sleep(100);
                    continue;
                  }
                  throw;
                }
              }
            }
            // Reached only after the list update succeeds, and ends the retry loop.
            break;
          }
        }
        return resultSpListItem;
      }

      /// <summary>
      /// Sets the given fields on the item and saves it, retrying without limit when the save
      /// reports a save conflict. Each pass reloads the item by ID from a newly opened site and
      /// web, so the values are reapplied to fresh data. If the item no longer exists, spListItem
      /// is set to null and the method returns without error.
      /// </summary>
      public static void ItemUpdate(ref SPListItem spListItem, ValuesGroup<string, object>[] fields)
      {
        var siteId = spListItem.ParentList.ParentWeb.Site.ID;
        var webId = spListItem.ParentList.ParentWeb.ID;
        var listId = spListItem.ParentList.ID;
        var listItemId = spListItem.ID;
        while (true) {
          using (var site = Shared.GetSite(siteId)) {
            using (var web = Shared.GetWeb(site, webId)) {
              web.AllowUnsafeUpdates = true;
              var list = web.Lists[listId];
              spListItem = list.Items.Cast<SPListItem>().Where(it => it.ID == listItemId).FirstOrDefault();
              if (spListItem == null) {
                break;
              }
              for (var i = 0; i < fields.Length; i++) {
                spListItem[fields[i].mVal1] = fields[i].mVal2;
              }
              try {
                spListItem.Update();
              } catch (SPException spException) {
                if (spException.Message.ToLower().Contains("save conflict")) {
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

      /// <summary>
      /// Deletes the item by ID and saves the list, retrying on save conflict. If a pass finds the
      /// item already gone, spListItem becomes null and the loop ends. After a successful delete it
      /// refers to the item object loaded in the last pass.
      /// </summary>
      public static void ItemDelete(ref SPListItem spListItem)
      {
        var siteId = spListItem.ParentList.ParentWeb.Site.ID;
        var webId = spListItem.ParentList.ParentWeb.ID;
        var listItemId = spListItem.ID;
        var listId = spListItem.ParentList.ID;
        while (true) {
          using (var site = Shared.GetSite(siteId)) {
            using (var web = Shared.GetWeb(site, webId)) {
              web.AllowUnsafeUpdates = true;
              var list = web.Lists[listId];
              spListItem = list.Items.Cast<SPListItem>().Where(it => it.ID == listItemId).FirstOrDefault();
              if (spListItem == null) {
                break;
              }
              list.Items.DeleteItemById(spListItem.ID);
              try {
                list.Update();
              } catch (SPException spException) {
                if (spException.Message.ToLower().Contains("save conflict")) {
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

  /// <summary>
  /// Keeps control instances in this object's dictionary, keyed by a GUID stored in view state, so
  /// a postback carrying that view state can find the instance again while this manager lives.
  /// </summary>
  public class AspStaticVariablesManager<T>
    where T : Control
  {
    /// <summary>
    /// Each call makes a new GUID and entry, and earlier entries stay. The view-state key is this
    /// manager's full type name, and the GUID is written in "N" format: 32 hex digits without
    /// hyphens or braces.
    /// </summary>
    public void SetVariables(StateBag viewState, T thisControl)
    {
      mViewStateParameterName = GetType().FullName;
      var variablesGuid = Guid.NewGuid();
      viewState[mViewStateParameterName] = variablesGuid.ToString("N");
      mStaticVariables[variablesGuid] = thisControl;
    }

    public T GetVariables(StateBag viewState) { return GetVariables(GetVariablesGuid(viewState)); }

    /// <summary>
    /// An unparsable or null string falls back to Guid.Empty and then to the dictionary lookup,
    /// which normally yields null.
    /// </summary>
    public T GetVariables(string variablesGuidString) { return GetVariables(Shared.TryParse<Guid>(variablesGuidString) ?? Guid.Empty); }

    /// <summary>
    /// Returns null for an unknown GUID instead of throwing.
    /// </summary>
    public T GetVariables(Guid variablesGuid) { return mStaticVariables.Keys.Contains(variablesGuid) ? mStaticVariables[variablesGuid] : null; }

    /// <summary>
    /// Returns null when view state has no entry under the key. mViewStateParameterName is set only
    /// by SetVariables, so a manager that never called it looks up a null key.
    /// </summary>
    public string GetVariablesGuid(StateBag viewState) { return (viewState.Keys.Cast<object>().Contains(mViewStateParameterName) ? Shared.ToString(viewState[mViewStateParameterName]) : null); }

    Dictionary<Guid, T> mStaticVariables = new Dictionary<Guid, T>();
    string mViewStateParameterName;
  }
}
