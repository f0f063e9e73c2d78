/*
 * Helpers on the shared static class for SharePoint lists and sites, plus a few string, XML and
 * array utilities. ListsRecreate reads the old list's items into memory and calls ListsAdd, which
 * goes through ListsAddDelete to delete every list with the title and create it again from a
 * template. It then writes the saved values back as new items through UpdateListItem.
 * GetSiteAndWeb, GetSitesOfWebApplications and the GetWebsOf methods hand back SPSite and SPWeb
 * objects without disposing them, so releasing them is left to the caller. EncryptSimmetric and
 * DecryptSimmetric are a matched pair that use the same algorithm instance's key and IV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace My
{
    public static partial class Shared
    {
        /// <summary>
        /// Each entry gives a type whose fields hold field names (mVal1), a list title, a template
        /// internal name and the template's feature id. Entries are handled one after another, and
        /// a failing entry is logged and skipped. With savePreviousValues false, the list is still
        /// rebuilt but no items are copied back.
        /// </summary>
        public static void ListsRecreate(SPWeb spWeb, ValuesGroup<Type, string, string, Guid>[] pairsListTypeListTitleListTemplateNameFeatureGuid, bool savePreviousValues)
        {
            // StaticName of every field, read-only ones included.
            Func<SPList, string[]> getSPListFieldNames = spList => spList.Fields.Cast<SPField>().Select(it => it.StaticName).ToArray();

            // Only fields that are not read-only, since these are the only ones an item can be
            // given values for.
            Func<SPList, string[]> getSPListCanWriteFieldNames = spList => spList.Fields.Cast<SPField>().Where(it => !it.ReadOnlyField).Select(it => it.StaticName).ToArray();

            for (int ind = 0; ind < pairsListTypeListTitleListTemplateNameFeatureGuid.Length; ind++)
            {
                var it = pairsListTypeListTitleListTemplateNameFeatureGuid[ind];
                var listManager = it.mVal1;
                var listTitle = it.mVal2;
                var listTemplateName = it.mVal3;
                var featureSPListTemplateGuid = it.mVal4;

                // Every field of the type is read with a null target and turned into a string.
                // Only these values are used below, as candidate field names; the field names of
                // the type itself are not used.
                var properties = (from fieldInfo in listManager.GetFields(Consts.mBindingFlagsAll)
                                  let propertyName = fieldInfo.Name
                                  let propertyValue = ToString(fieldInfo.GetValue(null))
                                  select new { propertyName, propertyValue }).ToArray();

                var spList = GetList(spWeb, listTitle);
                // The template is resolved before anything is deleted, so a missing template
                // leaves the existing list as it was.
                var spListTemplate = GetListTemplate(spWeb, listTemplateName, featureSPListTemplateGuid);
                if (spListTemplate == null)
                {
                    LogOSWriteError("spListTemplate=null" + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, null);
                    continue;
                }

                // Empty defaults mean a list that does not exist yet is just created, with nothing
                // to copy into it.
                var spListPreviousFieldNames = new string[] { };
                var spListPreviousFieldNamesCanWrite = new string[] { };
                ValuesGroup<string, object>[][] previousListItemsValues = new ValuesGroup<string, object>[][] { };
                if (spList != null)
                {
                    try
                    {
                        spListPreviousFieldNames = getSPListFieldNames(spList);
                        spListPreviousFieldNamesCanWrite = getSPListCanWriteFieldNames(spList);
                    }
                    catch (Exception e)
                    {
                        LogOSWriteError("Can't get spListPreviousFieldNames." + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, spWeb, e);
                        // The list is kept as it is rather than recreated without its items.
                        continue;
                    }

                    {
                        // Keeps the values from the type's fields that name a writable field of
                        // the old list. For example, values "Title", "Amount" and "Missing"
                        // against writable fields Title and Amount give Title, Amount.
                        string[] spListPreviousFieldNamesCanWriteFromProperties = properties.Where(it2 => spListPreviousFieldNamesCanWrite.Contains(it2.propertyValue)).Select(it2 => it2.propertyValue).ToArray();
                        // Created, Author, Modified and Editor are read as well, and added only
                        // when they are not already among the writable names, so none appears
                        // twice.
                        string[] updatedFieldNames = spListPreviousFieldNamesCanWriteFromProperties.Concat(new string[] { "Created", "Author", "Modified", "Editor" }.Where(it2 => !spListPreviousFieldNamesCanWrite.Contains(it2))).ToArray();
                        try
                        {
                            // Values are read before ListsAdd runs, because ListsAdd deletes every
                            // list with this title. After that the old items can no longer be
                            // reached. If reading fails, the list is kept as it is.
                            previousListItemsValues = GetListItems(spList)
                                .Select(itemSPList => updatedFieldNames.Select(fieldName => new ValuesGroup<string, object> { mVal1 = fieldName, mVal2 = itemSPList[fieldName] }).ToArray())
                                .ToArray();
                        }
                        catch (Exception e)
                        {
                            LogOSWriteError("Can't get previousListItemsValues." + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, spWeb, e);
                            continue;
                        }
                    }
                }

                // The feature id is taken from the resolved template. ListsAdd logs its own
                // failures and does not throw, so the restore below runs in either case.
                ListsAdd(spWeb, new ValuesGroup<string, string, Guid>[] { new ValuesGroup<string, string, Guid> { mVal1 = listTitle, mVal2 = listTemplateName, mVal3 = spListTemplate.FeatureId } });

                try
                {
                    // The list is fetched again because the earlier reference points at the
                    // deleted list.
                    spList = GetList(spWeb, listTitle);
                    var spListNewFieldNames = getSPListCanWriteFieldNames(spList);
                    // True only when every writable field of the new list also existed as a
                    // writable field of the old one. For example, new {Title, Amount} against old
                    // {Title, Amount, Notes} joins to 2 == 2, so values are copied. New {Title,
                    // Amount, Extra} gives 2 != 3, and nothing is copied.
                    var spListPreviousFieldNamesCanWriteExist = spListNewFieldNames.Join(spListPreviousFieldNamesCanWrite, newFieldName => newFieldName, previousFieldName => previousFieldName, (newFieldName, previousFieldName) => previousFieldName).Count() == spListNewFieldNames.Length;
                    if (spListPreviousFieldNamesCanWriteExist)
                    {
                        if (savePreviousValues)
                        {
                            // Each saved item becomes a brand-new item. Because isThrowException
                            // is false, a failing item is logged and the remaining items are still
                            // written.
                            Array.ForEach(previousListItemsValues, fieldNameValuePairs =>
                            {
                                UpdateListItem(spList, itemSPList =>
                                {
                                    foreach (var fieldNameValuePair in fieldNameValuePairs)
                                    {
                                        var fieldName = fieldNameValuePair.mVal1;
                                        var fieldValue = fieldNameValuePair.mVal2;

                                        // Names that are not writable in the new list are skipped.
                                        // This includes Created, Author, Modified and Editor
                                        // whenever they are read-only there.
                                        if (spListNewFieldNames.Contains(fieldName))
                                        {
                                            // A null is written straight to the item. Any other
                                            // value goes through spListFieldSetValue, which
                                            // addresses the field by its InternalName rather than
                                            // the saved StaticName.
                                            if (fieldValue == null)
                                            {
                                                itemSPList[fieldName] = null;
                                            }
                                            else
                                            {
                                                spListFieldSetValue(itemSPList, spList.Fields[fieldName], fieldValue);
                                            }
                                        }
                                    }
                                }, false, "spListPreviousFieldNamesCanWriteExist=\"" + spListPreviousFieldNamesCanWriteExist + "\"." + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, false);
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    // One failure here, for example in GetList or the field join, stops the
                    // restore for this list only.
                    LogOSWriteError("Can't set previous list items values to new list." + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, spWeb, e);
                }
            }
        }

        /// <summary>
        /// For each entry, every list with that title is deleted and one list is created from the
        /// named template.
        /// </summary>
        public static void ListsAdd(SPWeb spWeb, ValuesGroup<string, string, Guid>[] pairsListTitleListTemplateNameFeatureGuid)
        {
            ListsAddDelete(spWeb, pairsListTitleListTemplateNameFeatureGuid, true);
        }

        public static void ListsDelete(SPWeb spWeb, string[] listTitles)
        {
            // A null template and Guid.Empty are placeholders, since isAdd false means only the
            // deletion step runs.
            ListsAddDelete(spWeb, listTitles.Select(it => new ValuesGroup<string, string, Guid> { mVal1 = it, mVal2 = null, mVal3 = Guid.Empty }).ToArray(), false);
        }

        private static void ListsAddDelete(SPWeb spWeb, ValuesGroup<string, string, Guid>[] pairsListTitleListTemplateNameFeatureGuid, bool isAdd)
        {
            for (int ind = 0; ind < pairsListTitleListTemplateNameFeatureGuid.Length; ind++)
            {
                var it = pairsListTitleListTemplateNameFeatureGuid[ind];
                var listTitle = it.mVal1;
                var listTemplateName = it.mVal2;
                var featureSPListTemplateGuid = it.mVal3;

                try
                {
                    // Titles are matched with a case-sensitive ==. The matches are copied into an
                    // array first, so deleting does not change the collection while it is being
                    // enumerated.
                    var spLists = spWeb.Lists.Cast<SPList>().Where(it2 => it2.Title == listTitle).ToArray();
                    Array.ForEach(spLists, spList =>
                    {
                        spWeb.Lists.Delete(spList.ID);
                    });
                    // The deletions are committed before the template lookup. If the template is
                    // not found, the lists stay deleted and nothing replaces them.
                    spWeb.Update();

                    if (isAdd)
                    {
                        var spListTemplate = GetListTemplate(spWeb, listTemplateName, featureSPListTemplateGuid);
                        if (spListTemplate == null)
                        {
                            LogOSWriteError("Can't find list template with name \"" + listTemplateName + "\"", spWeb, null);
                            continue;
                        }
                        // The new list is created with an empty description.
                        spWeb.Lists.Add(listTitle, "", spListTemplate);
                        spWeb.Update();
                    }
                }
                catch (Exception e)
                {
                    // Any failure is logged per entry, and the loop goes on with the next title.
                    LogOSWriteError("Can't recreate list." + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, spWeb, e);
                }
            }
        }

        public static SPListTemplate GetListTemplate(SPWeb spWeb, string templateName, Guid featureTemplateGuid)
        {
            // Both the internal name and the feature id must match. The result is null when
            // nothing matches, and SingleOrDefault throws InvalidOperationException when more than
            // one template matches.
            return spWeb.ListTemplates.Cast<SPListTemplate>().SingleOrDefault(it => it.InternalName == templateName && it.FeatureId == featureTemplateGuid);
        }

        public static void GetSiteAndWeb(Guid siteGuid, Guid? webGuid, out SPSite spSite, out SPWeb spWeb)
        {
            // Same as the overload below, with a null user token.
            GetSiteAndWeb(siteGuid, webGuid, null, out spSite, out spWeb);
        }

        /// <summary>
        /// Both outputs start null. If the site cannot be opened, both stay null. If only the web
        /// fails, spSite is set and spWeb is null, so callers must check each one.
        /// </summary>
        public static void GetSiteAndWeb(Guid siteGuid, Guid? webGuid, SPUserToken spUserToken, out SPSite spSite, out SPWeb spWeb)
        {
            spSite = null;
            spWeb = null;
            try
            {
                spSite = GetSite(siteGuid, spUserToken);
            }
            catch (Exception exception)
            {
                LogOSWriteError("", exception);
                spSite = null;
                return;
            }

            try
            {
                spWeb = GetWeb(spSite, webGuid);
                // AllowUnsafeUpdates lets changes made through this web run without the request's
                // form digest validation.
                spWeb.AllowUnsafeUpdates = true;
            }
            catch (Exception exception)
            {
                LogOSWriteError("", exception);
                spWeb = null;
            }
        }

        /// <summary>
        /// Chooses the deepest web of the site whose relative URL is a path prefix of the request,
        /// comparing in lower case so the match ignores case. The site and the chosen web are both
        /// left open for the caller.
        /// </summary>
        public static void GetSiteAndWeb(string requestUrl, out SPSite spSite, out SPWeb spWeb)
        {
            var requestUrlLower = requestUrl.ToLower();

            spSite = GetSite(requestUrl);

            var requestUrlLowerWithoutSiteUrl = GetRelativeUrlFromAbsoluteUrl(requestUrlLower, GetServerUrl(requestUrlLower));
            var spWebs = GetWebsOfSitesNoCheck(new[] { spSite });

            // A "/" is added to both sides so that "/sites/ab/x" does not match web "/sites/a".
            // For request "/sites/a/b/p.aspx", the webs "/", "/sites/a" and "/sites/a/b" all
            // match, and "/sites/a/b" wins with the most slashes. Length only breaks ties.
            spWeb = spWebs
            .Select(it => new { it, webUrlLower = GetWebRelativeUrl(it).ToLower() })
            .Where(e => (requestUrlLowerWithoutSiteUrl + "/").StartsWith(e.webUrlLower.TrimEnd('/') + "/"))
            .OrderByDescending(e => e.webUrlLower.Where(it3 => it3 == '/').Count())
            .ThenByDescending(e => e.webUrlLower.Length)
            .Select(e => e.it)
            .FirstOrDefault()
            ;
            // The webs not returned are released here.
            foreach (var spWebOther in spWebs)
            {
                // Compared by reference, so only the exact instance being returned stays open.
                if (spWebOther != spWeb)
                {
                    spWebOther.Dispose();
                }
            }
        }

        /// <summary>
        /// The solution is looked up in the farm's solution collection by the id held in Consts.
        /// </summary>
        public static SPSolution GetCurrentSolution(SPFarm spFarm)
        {
            return spFarm.Solutions[Consts.mApplicationSolutionId];
        }

        public static SPWebApplication[] GetWebApplicationsWhereDeployedSolution(SPFarm spFarm)
        {
            // Lists the web applications the current solution is deployed to.
            return GetCurrentSolution(spFarm).DeployedWebApplications.Cast<SPWebApplication>().ToArray();
        }

        public static SPSite[] GetSitesOfWebApplications(SPWebApplication[] spWebApplications)
        {
            // Each site is reopened by its ID through GetSite and the enumerated instance is
            // released.
            return spWebApplications.Select(it => it.Sites.Cast<SPSite>().ToArray()).SelectMany(it => it).Select(it => { using (it) { return GetSite(it.ID); } }).ToArray();
        }

        /// <summary>
        /// If anything fails, the error is logged and null is returned rather than a partial array.
        /// The webs that are returned are left for the caller to dispose.
        /// </summary>
        public static SPWeb[] GetWebsOfSitesNoCheck(SPSite[] spSites)
        {
            try
            {
                return spSites.Select(spSite => spSite.AllWebs.Cast<SPWeb>()).SelectMany(it => it).ToArray();
            }
            catch (Exception exception)
            {
                LogOSWriteError("Get webs of site \"" + ArrayToString(spSites.Select(it => ToString(it)).ToArray(), "\", \"") + "\".", exception);
            }

            return null;
        }

        /// <summary>
        /// Collects the webs of every site, opened through the caller's own SPSite objects.
        /// exceptions receives each site whose web list could not be read, or where at least one
        /// web failed to open. A site is added at most once per time it appears in the input.
        /// </summary>
        public static SPWeb[] GetWebsOfSites(SPSite[] spSites, out SPSite[] exceptions)
        {
            List<SPSite> exceptionsList = new List<SPSite>();

            var result = spSites.Select(spSite =>
            {
                var siteGuid = spSite.ID;
                // These locals are captured by the elevated delegate, because CodeToRunElevated
                // returns nothing and they are the only way to get its results out.
                ValuesGroup<string, Guid>[] webUrlGuids = null;
                Exception exceptionSite = null;
                List<SPWeb> spWebsList = new List<SPWeb>();

                try
                {
                    SPSecurity.CodeToRunElevated actionCodeToRunElevated = () =>
                    {
                        try
                        {
                            // Only web URLs and IDs are read under elevation, through a separate
                            // site instance that is disposed right away, so no elevated objects
                            // leave the delegate.
                            var spSite2 = GetSite(siteGuid);
                            var spWebs2 = spSite2.AllWebs.Cast<SPWeb>().ToArray();
                            webUrlGuids = spWebs2.Select(it => new ValuesGroup<string, Guid> { mVal1 = it.Url, mVal2 = it.ID }).ToArray();

                            DisposeSiteAndWebs(spSite2, spWebs2);
                        }
                        catch (Exception exception)
                        {
                            webUrlGuids = null;
                            exceptionSite = exception;
                        }
                    };

                    SPSecurity.RunWithElevatedPrivileges(actionCodeToRunElevated);
                }
                catch (Exception exception)
                {
                    webUrlGuids = null;
                    exceptionSite = exception;
                }

                if (exceptionSite != null)
                {
                    LogOSWriteError("Can't get sites of site collection \"" + spSite.Url + "\".", exceptionSite);
                    exceptionsList.Add(spSite);
                }
                else
                {
                    {
                        bool hasExceptions = false;
                        if (exceptionSite == null)
                        {
                            Array.ForEach(webUrlGuids, webUrlGuid =>
                            {
                                try
                                {
                                    // Each web is opened from the caller's spSite by ID, so it
                                    // runs in the caller's context and not the elevated one. A web
                                    // that fails is logged and skipped while the others are still
                                    // collected.
                                    SPWeb spWeb = GetWeb(spSite, webUrlGuid.mVal2);
                                    spWebsList.Add(spWeb);
                                }
                                catch (Exception exception)
                                {
                                    hasExceptions = true;
                                    LogOSWriteError("Can't get site \"" + webUrlGuid.mVal1 + "\" of site collection \"" + spSite.Url + "\".", exception);
                                }
                            }
                            );
                        }

                        if (hasExceptions)
                        {
                            exceptionsList.Add(spSite);
                        }
                    }
                }

                return spWebsList.ToArray();
            }).SelectMany(it => it).ToArray();

            exceptions = exceptionsList.ToArray();

            return result;
        }

        /// <summary>
        /// A null or empty string gives a zero-length array, which DecryptSimmetric turns back into
        /// "". Otherwise the text is written with the StreamWriter's default UTF-8 encoding and
        /// encrypted with the algorithm's current key and IV.
        /// </summary>
        private static byte[] EncryptSimmetric(SymmetricAlgorithm symmetricAlgorithm, string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return new byte[0];
            }
            byte[] result;
            ICryptoTransform encryptor = symmetricAlgorithm.CreateEncryptor();
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                    {
                        streamWriter.Write(plainText);
                    }
                    // The bytes are read only after the writer is disposed. Disposing it also
                    // closes the CryptoStream, which writes the final padded block, so reading
                    // earlier would cut the ciphertext short.
                    result = memoryStream.ToArray();
                }
            }
            return result;
        }

        /// <summary>
        /// Needs the same key and IV that were used to encrypt. cipherText must not be null,
        /// because its Length is read first.
        /// </summary>
        private static string DecryptSimmetric(SymmetricAlgorithm symmetricAlgorithm, byte[] cipherText)
        {
            if (cipherText.Length == 0)
            {
                return "";
            }
            string result = null;
            ICryptoTransform decryptor = symmetricAlgorithm.CreateDecryptor();
            using (MemoryStream memoryStream = new MemoryStream(cipherText))
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader streamReader = new StreamReader(cryptoStream))
                    {
                        result = streamReader.ReadToEnd();
                    }
                }
            }
            return result;
        }

        public static XmlDocument ConvertLinqToXmlDocument(XDocument xDocument)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // The document goes through its string form. XDocument.ToString leaves out the XML
            // declaration, so the loaded XmlDocument has none.
            using (var xmlReader = new StringReader(xDocument.ToString()))
            {
                xmlDocument.Load(xmlReader);
            }

            return xmlDocument;
        }

        public static XDocument ConvertXmlToLinqDocument(XmlNode xmlNode)
        {
            // Parses the node's full markup, the node's own tag included.
            return XDocument.Parse(xmlNode.OuterXml);
        }

        public static string GetTextForHtmlElement(string text)
        {
            // Angle brackets are replaced before line breaks become "<br/>", so the inserted tags
            // are not escaped themselves.
            return text.Replace("<", "&lt").Replace(">", "&gt").Replace(Environment.NewLine, "<br/>");
        }

        public static void SetPasswordTextBoxText(TextBox textBox, string value)
        {
            textBox.Text = value;
            // A password-mode TextBox does not render its Text, so the value attribute is set as
            // well to make the value show up in the page.
            textBox.Attributes["value"] = value;
        }

        public static T[][] SplitElements<T>(T[] elements, int blockSizeParam)
        {
            // A zero or negative block size means the whole array forms one block, if any.
            int blockSize = blockSizeParam <= 0 ? Math.Max(elements.Length, 1) : blockSizeParam;
            // Decimal division is used, and any fractional part rounds the count up. For example,
            // 10 elements with block size 4 give 2.5, which becomes 3 blocks of 4, 4 and 2. An
            // empty array gives no blocks.
            decimal blockCount = (decimal)elements.Length / blockSize;
            int blockCountRounded = Math.Truncate(blockCount) == blockCount ? (int)blockCount : (int)blockCount + 1;

            // The object array only supplies indices 0 to count minus 1. Each index picks its
            // slice with Skip and Take.
            return new object[blockCountRounded].Select((it, ind) => ind).Select(ind => elements.Skip(ind * blockSize).Take(blockSize).ToArray()).ToArray();
        }

        /// <summary>
        /// Adds an item to the list, lets funcSetValues fill it and stores it; with isSystemUpdate
        /// the item's Modified and Editor stay as set. A failure is logged with errorText and
        /// rethrown only when isThrowException is set.
        /// </summary>
        public static void UpdateListItem(SPList spList, Action<SPListItem> funcSetValues, bool isSystemUpdate, string errorText, bool isThrowException)
        {
            try
            {
                var spListItem = spList.Items.Add();
                funcSetValues(spListItem);
                if (isSystemUpdate)
                {
                    spListItem.SystemUpdate();
                }
                else
                {
                    spListItem.Update();
                }
            }
            catch (Exception e)
            {
                LogOSWriteError("Can't update list item." + Environment.NewLine + errorText, spList.ParentWeb, e);
                if (isThrowException)
                {
                    throw;
                }
            }
        }

        private static void spListFieldSetValue(SPListItem spListItem, SPField spField, object value)
        {
            // The item is addressed by the field's InternalName.
            spListItem[spField.InternalName] = value;
        }

        public static SPListItem[] GetListItems(SPList spList)
        {
            if (spList == null)
            {
                return new SPListItem[] { };
            }

            // A null list gives an empty array. Otherwise folders come first, followed by the
            // items from the Items collection.
            return spList.Folders.Cast<SPListItem>().Concat(spList.Items.Cast<SPListItem>()).ToArray();
        }
    }
}
