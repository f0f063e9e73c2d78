/*
 * Reads SharePoint list items and fields, writes entries to the Windows event log, and registers
 * or removes web.config entries for SharePoint web applications. List reads run each query once
 * per selected folder and keep only items whose ID every query returns. Failures are passed to the
 * LogOS* error writers, which catch their own errors. Every log overload ends in LogOSWrite, which
 * adds the page URL and version lines and writes under elevated privileges to the event source
 * that LogOSRegisterSource creates. The registrars turn each type into attribute sets and then
 * into named EnsureChildNode modifications. The last overload replaces same-named modifications,
 * saves and applies them with retries, and reports failures through its out array.
 */
#region Using

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel;
using System.Diagnostics;
using System.Workflow.Activities;
using System.Security.AccessControl;
using System.Security.Permissions;

#endregion
namespace My
{
	#region Shared
	
	/// <summary>
    /// The Shared module.
    /// </summary>
	public static partial class Shared
    {
		#region Methods
		
        /// <summary>
        /// Gets the list items - without folders.
        /// </summary>
        /// <param name="spList">List.</param>
        /// <param name="spView">Preferred view.</param>
        /// <param name="spQueriesParam">Preferred queries params.</param>
        /// <param name="funcFolderSelector">The func is used for selecting folders.</param>
        /// <param name="withFolders">With folders, in other case - without folders.</param>
        /// <returns>The items (without folders).</returns>
        public static SPListItem[] GetListItems(SPList spList, SPView spView, SPQuery[] spQueriesParam, Func<SPFolder, bool> funcFolderSelector, bool withFolders)
        {
            // A null list gives an empty array instead of an exception, so callers can enumerate
            // the result directly.
            if (spList == null)
            {
                return new SPListItem[] { };
            }

            // Builds the query set: each supplied query, with a null entry replaced by an empty
            // SPQuery, followed by one query holding only the view's Query text. The view adds its
            // filter this way and nothing else, such as its field list or row limit.
            SPQuery[] spQueries = (from it in spQueriesParam ?? new SPQuery[0] select it ?? new SPQuery()).ToArray().Concat(spView == null ? new SPQuery[0] : new SPQuery[]
            {
                new SPQuery()
                {
                    Query = spView.Query
                }
            }).ToArray();

            // With no supplied queries and no view, one empty query stands in, so the list is read
            // unfiltered and itemsFromQueries below has at least one element.
            if (spQueries.Length == 0)
            {
                spQueries = new SPQuery[] { new SPQuery() };
            }

            // A null selector accepts every folder, including the null root entry.
            if (funcFolderSelector == null)
            {
                funcFolderSelector = (it => true);
            }

            List<SPFolder> folders = new List<SPFolder>();

            // The null entry gives a query with no Folder set, so the list's default scope is
            // searched in addition to each folder found below.
            folders.Add(null);

            // Every folder of the list is added, so a selector that returns true for all of them
            // runs each query once per folder plus once for the null entry.
            for (int i = 0; i < spList.Folders.Count; i++)
            {
                folders.Add(spList.Folders[i].Folder);
            }

            SPFolder[] foldersSelected = folders.Where(it => funcFolderSelector.Invoke(it)).ToArray();

            // For each query, one GetItems call is made per selected folder with that query's
            // Query text, and the results are concatenated. Items of type Invalid are dropped. The
            // outer array keeps the order of spQueries.
            SPListItem[][] itemsFromQueries = (from spQuery in spQueries
                                               select new
                                               {
                                                   spQuery,
                                                   itemsFromQuery = (from it in (from folder in foldersSelected
                                                                                 from it in spList.GetItems(
                                                                                     new SPQuery()
                                                                                     {
                                                                                         Query = spQuery.Query,
                                                                                         Folder = folder
                                                                                     }).Cast<SPListItem>().ToArray()
                                                                                 select it).ToArray()
                                                                     where it.FileSystemObjectType != SPFileSystemObjectType.Invalid
                                                                     select it).ToArray()
                                               }).Select(e => e.itemsFromQuery).ToArray();

            // Starts from the first query's items. A later query can only narrow this set.
            SPListItem[] itemsResult = itemsFromQueries[0];

            for (int i = 1; i < itemsFromQueries.Length; i++)
            {
                SPListItem[] items = itemsFromQueries[i];
                // Joining on ID keeps the current query's items whose ID is also in the running
                // result, which gives an intersection. Example: query A returns IDs 1, 2, 3 and
                // query B returns 2, 3, 4, so the result is the B items with IDs 2 and 3. Each
                // pass makes the running result an array of the later query's items.
                itemsResult = (from it1 in items
                               join it2 in itemsResult on it1.ID equals it2.ID
                               select it1).ToArray();
            }

            // Folders take part in the intersection and are removed only at the end, so
            // withFolders=false never changes which plain items survive.
            if (!withFolders)
            {
                itemsResult = itemsResult.Where(it => it.FileSystemObjectType != SPFileSystemObjectType.Folder).ToArray();
            }

            return itemsResult;
        }

        /// <summary>
        /// Gets the list item by id.
        /// </summary>
        /// <param name="spList">List.</param>
        /// <param name="spListItemId">List item id.</param>
        /// <returns>The list item or null.</returns>
        public static SPListItem GetListItem(SPList spList, int spListItemId)
        {
            // A null list gives null, the same result as an ID that is not found.
            if (spList == null)
            {
                return null;
            }

            SPListItem spListItem = null;
            Exception exception = null;

            try
            {
                // IDs of zero or less skip the lookup and leave null. An ID with no item makes
                // GetItemById throw, and that exception is kept for logging.
                spListItem = spListItemId > 0 ? spList.Items.GetItemById(spListItemId) : null;
            }
            catch (Exception exceptionIter)
            {
                exception = exceptionIter;
            }

            try
            {
                // The folder lookup runs even when the item lookup succeeded. A folder it finds
                // replaces the earlier result. If it throws, the value from the item lookup is
                // kept.
                spListItem = spListItemId > 0 ? spList.Folders.GetItemById(spListItemId) : null;
            }
            catch (Exception exceptionIter)
            {
                exception = exceptionIter;
            }

            // Logs only when neither lookup produced an item and at least one threw, so a miss in
            // one collection is silent when the other one finds the item.
            if (exception != null && spListItem == null)
            {
                LogOSWriteError("GetListItem", exception);
            }

            return spListItem;
        }

        /// <summary>
        /// Gets the list item.
        /// </summary>
        /// <param name="spList">List.</param>
        /// <param name="selector">The selector.</param>
        /// <returns>The list item or null.</returns>
        public static SPListItem GetListItem(SPList spList, Func<SPListItem, bool> selector)
        {
            SPListItem spListItem = null;

            try
            {
                // Takes the items from GetListItems(spList) and returns the first one the selector
                // accepts. A throwing selector or a failed read is logged and gives null, which
                // cannot be told apart from no match.
                var spListItems = GetListItems(spList);
                spListItem = spListItems.Where(it => selector(it)).FirstOrDefault();
            }
            catch (Exception exception)
            {
                LogOSWriteError("GetListItem", exception);
            }

            return spListItem;
        }

        /// <summary>
        /// Gets the list fields.
        /// </summary>
        /// <param name="spList">List.</param>
        /// <returns>The fields.</returns>
        public static SPField[] GetListFields(SPList spList)
        {
            try
            {
                // A null list throws here and is caught below, so callers get an empty array and
                // an event log entry instead of an exception.
                return spList.Fields.Cast<SPField>().ToArray();
            }
            catch (Exception exception)
            {
                LogOSWriteError("GetListFields." + Environment.NewLine +
                    "spList=" + spList, exception);
            }

            return new SPField[] { };
        }

        #endregion

        #region Log to OS event logs

        /// <summary>
        /// Registers the event log source.
        /// </summary>
        public static void LogOSRegisterSource()
        {
            try
            {
                // Checking for and creating an event source needs rights the application pool
                // account may not have, so this runs elevated. The inner and outer catches make
                // registration fail silently.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    try
                    {
                        // The source is created in the Application log only if it is missing, so
                        // repeated calls are harmless. LogOSWrite writes under this same source
                        // name.
                        if (!EventLog.SourceExists("HarePoint Short URL"))
                        {
                            EventLog.CreateEventSource("HarePoint Short URL", "Application");
                        }
                    }
                    catch
                    {
                        // Because of error - very strange, but possible
                    }
                });
            }
            catch
            {
                // Because of error - very strange, but possible
            }
        }

        /// <summary>
        /// Writes an information entry to the OS event log.
        /// </summary>
        public static void LogOSWriteInformation(string message, SPWebApplication spWebApplication)
        {
            // Writes the web application's default-zone URL behind the label "spSite=". A null web
            // application is written as "null" and is never passed to GetWebApplicationUrl.
            LogOSWriteInformation(message, "spSite=" + ((spWebApplication == null) ? "null" : GetWebApplicationUrl(spWebApplication)));
        }

        /// <summary>
        /// Writes an information entry to the OS event log.
        /// </summary>
        public static void LogOSWriteInformation(string message, SPSite spSite)
        {
            LogOSWriteInformation(message, "spSite=" + ((spSite == null) ? "null" : GetSiteAbsoluteUrl(spSite)));
        }

        /// <summary>
        /// Writes an information entry to the OS event log.
        /// </summary>
        public static void LogOSWriteInformation(string message, SPWeb spWeb)
        {
            // The same pattern as the overloads above, using the web's absolute URL.
            // GetWebAbsoluteUrl is called outside the try block of the string overload.
            LogOSWriteInformation(message, "spWeb=" + ((spWeb == null) ? "null" : GetWebAbsoluteUrl(spWeb)));
        }

        /// <summary>
        /// Writes an information entry to the OS event log.
        /// </summary>
        private static void LogOSWriteInformation(string message, string url)
        {
            try
            {
                // Puts the context line on its own line under the message before it goes to the
                // single-argument writer.
                LogOSWriteInformation(message + Environment.NewLine +
                    url);
            }
            catch
            {
                // Because of error - very strange, but possible
            }
        }

        /// <summary>
        /// Writes an information entry to the OS event log.
        /// </summary>
        public static void LogOSWriteInformation(string message)
        {
            try
            {
                // Information entries get the same footer and elevated write as errors, through
                // LogOSWrite.
                LogOSWrite(message, EventLogEntryType.Information);
            }
            catch
            {
                // Because of error - very strange, but possible
            }
        }

        /// <summary>
        /// Writes an error entry to the OS event log.
        /// </summary>
        public static void LogOSWriteError(string message, SPWebApplication spWebApplication, Exception exception)
        {
            // The error overloads mirror the information ones. The context URL is computed before
            // the catching overload is entered, so an exception thrown while reading the URL
            // reaches the caller.
            LogOSWriteError(message, "spSite=" + ((spWebApplication == null) ? "null" : GetWebApplicationUrl(spWebApplication)), exception);
        }

        /// <summary>
        /// Writes an error entry to the OS event log.
        /// </summary>
        public static void LogOSWriteError(string message, SPSite spSite, Exception exception)
        {
            LogOSWriteError(message, "spSite=" + ((spSite == null) ? "null" : GetSiteAbsoluteUrl(spSite)), exception);
        }

        /// <summary>
        /// Writes an error entry to the OS event log.
        /// </summary>
        public static void LogOSWriteError(string message, SPWeb spWeb, Exception exception)
        {
            LogOSWriteError(message, "spWeb=" + ((spWeb == null) ? "null" : GetWebAbsoluteUrl(spWeb)), exception);
        }

        /// <summary>
        /// Writes an error entry to the OS event log.
        /// </summary>
        public static void LogOSWriteError(string message, string url, Exception exception)
        {
            try
            {
                // Adds the context line under the message, then passes it with the exception to
                // the two-argument overload, which appends the stack text.
                LogOSWriteError(message + Environment.NewLine +
                    url, exception);
            }
            catch
            {
                // Because of error - very strange, but possible
            }
        }

        /// <summary>
        /// Writes an error entry to the OS event log.
        /// </summary>
        public static void LogOSWriteError(string message, Exception exception)
        {
            try
            {
                // The entry text is the message followed by both stacks from
                // ExceptionGetMessageWithStack.
                LogOSWrite(message + Environment.NewLine +
                    ExceptionGetMessageWithStack(exception), EventLogEntryType.Error);
            }
            catch
            {
                // Because of error - very strange, but possible
            }
        }

        /// <summary>
        /// Logs the OS write.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="eventType">Event Type.</param>
        public static void LogOSWrite(string message, EventLogEntryType eventType)
        {
            // The text is built before elevation, because HttpContext.Current, which supplies the
            // page URL, belongs to the request thread.
            StringBuilder eventText = new StringBuilder();

            try
            {
                eventText.AppendLine(message);

                eventText.AppendLine("---");

                try
                {
                    // With no HTTP context, for example in a timer job or feature receiver, "null"
                    // is written. A failure while reading the URL drops only that line.
                    string pageURL = (HttpContext.Current == null) ? "null" : GetPageUrl(HttpContext.Current.Request);
                    eventText.AppendLine("page url: " + pageURL);
                }
                catch
                {
                }

                eventText.AppendLine("---");

                // Each section is separated by "---". If any step throws, the entry is still
                // written with whatever text was built up to that point.
                eventText.AppendLine("sharepoint version: " + Consts.SharepointVersionYear);

                eventText.AppendLine("---");

                eventText.AppendLine("application version: " + Consts.ApplicationVersion.ToString());
            }
            catch
            {
                // Because of error - very strange, but possible
            }

            try
            {
                // Writing needs the source to exist and rights to the log, so the write runs
                // elevated, and every error is swallowed so that logging does not fail the
                // caller's operation.
                SPSecurity.CodeToRunElevated codeToRunElevated = delegate()
                {
                    try
                    {
                        using (EventLog eventLog =
                            new EventLog()
                            {
                                Source = "HarePoint Short URL"
                            })
                        {
                            eventLog.WriteEntry(eventText.ToString(), eventType);
                        }
                    }
                    catch
                    {
                        // Because of error - very strange, but possible
                    }
                };

                SPSecurity.RunWithElevatedPrivileges(codeToRunElevated);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exceptions the get message with stack.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>The exception string.</returns>
        public static string ExceptionGetMessageWithStack(Exception exception)
        {
            // The stack is left empty if it cannot be captured, so the exception part is still
            // returned.
            string currentStack = "";

            try
            {
                // This is the stack of the logging call, not the point where the exception was
                // thrown. It shows who logged the error.
                currentStack = (new StackTrace()).ToString();
            }
            catch
            {
                // Because of error - very strange, but possible
            }

            try
            {
                // A null exception leaves the last section empty. The Replace makes a single pass:
                // a pair of newlines becomes one, but a run of three becomes two.
                return (
                    "---" + Environment.NewLine +
                    "Current stack:" + Environment.NewLine +
                    currentStack + Environment.NewLine +
                    "---" + Environment.NewLine +
                    "Exception with stack:" + Environment.NewLine +
                    ((exception == null) ? "" :
                        exception.Message + Environment.NewLine +
                        exception.StackTrace)
                ).Replace(Environment.NewLine + Environment.NewLine, Environment.NewLine);
            }
            catch
            {
                // Because of error - very strange, but possible
            }

            // Null is returned only when building the text itself threw.
            return null;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Actions the register install or uninstall.
        /// </summary>
        public static void WorkflowActionRegisterInstallOrUninstall(SPWebApplication[] webApplications, Type[] workflowActionTypes, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            // Adds one authorizedType entry per type, so workflows may use every type in that
            // type's namespace. Only the Assembly attribute is flagged true, so it alone
            // identifies the entry's modification name.
            WebConfigModificationInstallOrUninstall(webApplications, "configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes", workflowActionTypes, "authorizedType",
                (it => new ValuesGroup<string, string, bool>[]
                {
                    new ValuesGroup<string, string, bool> { mVal1 = "Assembly", mVal2 = it.Assembly.FullName, mVal3 = true },
                    new ValuesGroup<string, string, bool> { mVal1 = "Namespace", mVal2 = it.Namespace, mVal3 = false },
                    new ValuesGroup<string, string, bool> { mVal1 = "TypeName", mVal2 = "*", mVal3 = false },
                    new ValuesGroup<string, string, bool> { mVal1 = "Authorized", mVal2 = "True", mVal3 = false }
                }), install, out webApplicationsNotUpdated);
        }

        /// <summary>
        /// Http the module install or uninstall.
        /// </summary>
        public static void HttpModuleInstallOrUninstall(SPWebApplication[] webApplications, Type[] httpModulesTypes, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            // Uses the type's short name followed by Consts.SharepointVersionYear as the module
            // name. Example: a type named M gives "M" plus that year value.
            HttpModuleInstallOrUninstall(webApplications, httpModulesTypes, (it => it.Name + Consts.SharepointVersionYear), install, out webApplicationsNotUpdated);
        }

        /// <summary>
        /// Http the module install or uninstall.
        /// </summary>
        public static void HttpModuleInstallOrUninstall(SPWebApplication[] webApplications, Type[] httpModulesTypes, Func<Type, string> funcGetHttpModuleNameFromType, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            // Only the name attribute is flagged as identifying. The type attribute joins the full
            // type name with Consts.mAssemblyFullName, not with the type's own assembly.
            HttpModuleInstallOrUninstall(webApplications, httpModulesTypes,
                (it => new ValuesGroup<string, string, bool>[]
                    {
                        new ValuesGroup<string, string, bool> { mVal1 = "name", mVal2 = funcGetHttpModuleNameFromType(it), mVal3 = true },
                        new ValuesGroup<string, string, bool> { mVal1 = "type", mVal2 = it.FullName + ", " + Consts.mAssemblyFullName, mVal3 = false }
                    }), install, out webApplicationsNotUpdated);
        }

        /// <summary>
        /// Http the module install or uninstall.
        /// </summary>
        public static void HttpModuleInstallOrUninstall(SPWebApplication[] webApplications, Type[] httpModulesTypes, Func<Type, ValuesGroup<string, string, bool>[]> funcGetAttributesNameAndValueAndIsUsedForName, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            // Modules are registered under the IIS integrated-pipeline section, using add
            // elements.
            const string httpModulesPath = "configuration/system.webServer/modules";

            WebConfigModificationInstallOrUninstall(webApplications, httpModulesPath, httpModulesTypes, "add", funcGetAttributesNameAndValueAndIsUsedForName, install, out webApplicationsNotUpdated);
        }

        /// <summary>
        /// Safes the controll register install or uninstall.
        /// </summary>
        public static void SafeControlRegisterInstallOrUninstall(SPWebApplication[] webApplications, Type[] safeControlTypes, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            // Marks every type in the namespace as safe, with SafeAgainstScript set to False. Like
            // the authorized types, the entry is named only by its Assembly attribute.
            WebConfigModificationInstallOrUninstall(webApplications, "configuration/SharePoint/SafeControls", safeControlTypes, "SafeControl",
                (it => new ValuesGroup<string, string, bool>[]
                    {
                        new ValuesGroup<string, string, bool> { mVal1 = "Assembly", mVal2 = it.Assembly.FullName, mVal3 = true },
                        new ValuesGroup<string, string, bool> { mVal1 = "Namespace", mVal2 = it.Namespace, mVal3 = false },
                        new ValuesGroup<string, string, bool> { mVal1 = "TypeName", mVal2 = "*", mVal3 = false },
                        new ValuesGroup<string, string, bool> { mVal1 = "Safe", mVal2 = "True", mVal3 = false },
                        new ValuesGroup<string, string, bool> { mVal1 = "SafeAgainstScript", mVal2 = "False", mVal3 = false },
                    }), install, out webApplicationsNotUpdated);
        }

        /// <summary>
        /// Webs the config modification install or uninstall.
        /// </summary>
        private static void WebConfigModificationInstallOrUninstall(SPWebApplication[] webApplications, string path, Type[] types, string tagName, Func<Type, ValuesGroup<string, string, bool>[]> funcGetAttributesNameAndValueAndIsUsedForName, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            // For each type, the attributes flagged true (mVal3) become [@name="value"] filters
            // appended to tagName to make the modification name. All attributes are written into a
            // self-closing element. Sequence 0 and EnsureChildNode mean the element is ensured as
            // a child of the given path.
            WebConfigModificationInstallOrUninstall(webApplications,
                ((from type in types
                  let attributes = funcGetAttributesNameAndValueAndIsUsedForName(type)
                  let unique = attributes.Where(it => it.mVal3).ToArray()
                  select new { type, attributes, unique })
                 .Select(e => new SPWebConfigModificationParam()
                 {
                     Name = tagName +
                         ArrayToString(e.unique.Select(it => "[@" + it.mVal1 + "=\"" + it.mVal2 + "\"]").ToArray(), ""),
                     Path = path,
                     Sequence = 0,
                     Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                     Value = "<" + tagName + " " +
                         ArrayToString(e.attributes.Select(it => it.mVal1 + "=\"" + it.mVal2 + "\"").ToArray(), " ") + " />"
                 }).ToArray()),
                 install, out webApplicationsNotUpdated);
        }

		/// <summary>
		/// Webs the config modification install or uninstall.
		/// </summary>
		private static void WebConfigModificationInstallOrUninstall(SPWebApplication[] webApplications, SPWebConfigModificationParam[] spWebConfigModificationParams, bool install, out SPWebApplication[] webApplicationsNotUpdated)
		{
			// Collects the web applications where either the update or the apply step failed. The
			// result comes back through the out parameter.
			List<SPWebApplication> exceptions = new List<SPWebApplication>();

			try
			{
				// Runs the action up to 10 times and returns null on the first success or the last
				// exception after the tenth failure. It waits 10 s after an error whose message
				// contains busyExceptionText, ignoring case, and 1 s after any other error, so the
				// longest wait is 9 × 10 s = 90 s.
				Func<Action, string, Exception> funcTryUpdate =
					(parFunc, busyExceptionText) =>
					{
						int count = 0;
						while (true)
						{
							try
							{
								parFunc();
								break;
							}
							catch (Exception exception)
							{
								// A null or empty busyExceptionText means no error counts as busy,
								// so each retry waits 1 s.
								bool isBusyException = !string.IsNullOrEmpty(busyExceptionText) && exception.Message.ToLower().Contains(busyExceptionText.ToLower());

								count++;
								// The check comes before the sleep, so there is no wait after the
								// tenth failure.
								if (count >= 10)
								{
									return exception;
								}
								Thread.Sleep(isBusyException ? 10000 : 1000);
							}
						}

						return null;
					};

				Array.ForEach(webApplications,
					spWebApplication =>
					{
						Array.ForEach(spWebConfigModificationParams,
							spWebConfigModificationParam =>
							{
								// Modifications are matched only by Name. Every earlier entry with
								// the same name is removed, so running install again replaces the
								// entry instead of duplicating it, and uninstall removes all
								// copies.
								SPWebConfigModification[] spWebConfigModifications =
									spWebApplication.WebConfigModifications.Cast<SPWebConfigModification>()
										.Where(it => it.Name == spWebConfigModificationParam.Name)
										.ToArray();

								Array.ForEach(spWebConfigModifications,
									spWebConfigModification =>
									{
										spWebApplication.WebConfigModifications.Remove(spWebConfigModification);
									});

								// On uninstall nothing is added. The removal is saved and applied
								// by the same steps below.
								if (install)
								{
									SPWebConfigModification spWebConfigModification = new SPWebConfigModification();
									// The new modification is populated by the param's Fill method
									// before it is added to the collection.
									spWebConfigModificationParam.Fill(spWebConfigModification);
									spWebApplication.WebConfigModifications.Add(spWebConfigModification);
								}
							});

						bool success = true;

						// The retry helper gets no busy text here, so each failed save waits 1 s
						// and is tried up to 10 times.
						Exception exceptionUpdate =
							funcTryUpdate(() =>
								spWebApplication.Update(),
								null);

						if (exceptionUpdate != null)
						{
							// When the failure message contains the update-conflict text, a line
							// of extra guidance is appended to the logged message.
							LogOSWriteError("Can't update web application \"" + GetWebApplicationUrl(spWebApplication) + "\"." + Environment.NewLine +
								(!exceptionUpdate.Message.Contains("An update conflict has occurred, and you must re-try this action.") ? "" : "It's known problem. For resolve it - follow the steps, described in the article: http://support.microsoft.com/kb/939308."),
								exceptionUpdate);
						}
						success &= exceptionUpdate == null;

						// Apply is attempted even when the update failed, so modifications that
						// are already saved still get pushed out. Each failure is recorded
						// separately in success.
						Exception exceptionApply =
							funcTryUpdate(
								() =>
								{
									// Central administration applies its modifications through the
									// administration service. Every other web application uses the
									// content service.
									if (spWebApplication.IsAdministrationWebApplication)
									{
										SPWebService.AdministrationService.ApplyWebConfigModifications();
									}
									else
									{
										SPWebService.ContentService.ApplyWebConfigModifications();
									}
								},
								"A web configuration modification operation is already running.");

						if (exceptionApply != null)
						{
							LogOSWriteError("Can't apply web config modifications in " + (spWebApplication.IsAdministrationWebApplication ? "administration service" : "content service") + ".",
								exceptionApply);
						}
						success &= exceptionApply == null;

						// A web application counts as not updated if either step failed in the
						// end.
						if (!success)
						{
							exceptions.Add(spWebApplication);
						}
					});

				webApplicationsNotUpdated = exceptions.ToArray();
			}
			catch
			{
				// An exception outside the retry helper, for example from Remove or Add, reports
				// every web application passed in as not updated, even ones that were already
				// saved.
				webApplicationsNotUpdated = webApplications.ToArray();
			}
		}

		#endregion

		#region SoPublishing

		/// <summary>
		/// Gets the web application URL.
		/// </summary>
		/// <param name="spWebApplication">Web application.</param>
		/// <returns>The web url</returns>
		public static string GetWebApplicationUrl(SPWebApplication spWebApplication)
		{
			// Returns the default zone's public URL. A null argument throws, which is why the log
			// overloads check for null before calling this.
			return spWebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
		}

		/// <summary>
		/// Gets the web application from URL.
		/// </summary>
		/// <param name="url">The URL.</param>
		/// <returns>The web application.</returns>
		public static SPWebApplication GetWebApplicationFromUrl(string url)
		{
			// new Uri throws for a relative or malformed URL, so url must be absolute.
			return SPWebApplication.Lookup(new Uri(url));
		}

		/// <summary>
		/// Gets the workflow infos.
		/// </summary>
		/// <param name="spWeb">The sharepoint web.</param>
		/// <returns>The workflow infos.</returns>
		public static WorkflowAssociationInfo[] GetWorkFlowInfos(SPWeb spWeb)
		{
			// Calls the two-argument overload with true as its second argument.
			return GetWorkFlowInfos(spWeb, true);
		}

		#endregion

	}
	
	#endregion
}
