/*
 * Collects SharePoint workflow associations from a web at three scopes, finds the running workflow
 * instances of one association, and locates and parses that workflow's configuration XML.
 * GetWorkFlowInfos merges site, list and content type associations into one name-sorted array, and
 * GetWorkflows uses an entry's scope to decide whether instances come from the web or from list
 * items. GetWorkflowConfigXml searches the web's Workflows folder for a config file whose template
 * name matches the association, running under elevated privileges on a freshly opened site and web
 * when the association is globally enabled. GetWorkflowAssociationPropertiesInfo turns that XML
 * into parameter descriptions and a content type ID. The last method computes a flag from
 * parameter types and installed product names and passes it to an overload of the same name.
 */
using System;
using System.Linq;

namespace My
{
    public static partial class Shared
    {
        public static WorkflowAssociationInfo[] GetWorkFlowInfos(Microsoft.SharePoint.SPWeb spWeb,
            bool onlyForRun)
        {
            // A null web yields an empty array instead of an exception, so callers can iterate the
            // result without a check.
            if (spWeb == null)
            {
                return new WorkflowAssociationInfo[0];
            }

            // Site scope: one entry per association on the web itself, with no list or content
            // type set.
            WorkflowAssociationInfo[] worflowInfos_Site =
                spWeb.WorkflowAssociations.Cast<Microsoft.SharePoint.Workflow.SPWorkflowAssociation>()
                    .Select(spWorkflowAssociation => new WorkflowAssociationInfo()
                    {
                        mWorkflowType = WorkflowType.Site,
                        mSPWorkflowAssociation = spWorkflowAssociation
                    }).ToArray();

            // List scope: one entry per association per list returned by GetLists, flattened into
            // a single array; the anonymous wrapper holding the list is dropped after flattening.
            WorkflowAssociationInfo[] worflowInfos_List = GetLists(spWeb)
                .Select(list => new
                {
                    list,
                    workflowInfos = list.WorkflowAssociations.Cast<Microsoft.SharePoint.Workflow.SPWorkflowAssociation>()
                        .Select(spWorkflowAssociation => new WorkflowAssociationInfo()
                        {
                            mWorkflowType = WorkflowType.List,
                            mSPWorkflowAssociation = spWorkflowAssociation,
                            mSPList = list
                        }).ToArray()
                }).Select(e => e.workflowInfos).SelectMany(it => it).ToArray();

            // Content type scope only looks at lists with content types enabled and calls GetLists
            // a second time, so the lists are enumerated again here.
            WorkflowAssociationInfo[] worflowInfos_ContentType = GetLists(spWeb).Where(spList => spList.ContentTypesEnabled).Select(spList => new
            {
                spList,
                tryListContentTypes = new Func<Microsoft.SharePoint.SPContentType[]>(() =>
                {
                    // Reading a list's content types may throw; the exception is swallowed and
                    // null is returned, which the Where below uses to skip that list.
                    try
                    {
                        return spList.ContentTypes.Cast<Microsoft.SharePoint.SPContentType>().ToArray();
                    }
                    catch { }
                    return null;
                }).Invoke()
            }).Where(e => e.tryListContentTypes != null).Select(e => new
            {
                e.spList,
                workflowInfos = e.tryListContentTypes.Cast<Microsoft.SharePoint.SPContentType>().Select(spContentType => new
                {
                    spContentType,
                    spWorkflowAssociations = spContentType.WorkflowAssociations.Cast<Microsoft.SharePoint.Workflow.SPWorkflowAssociation>()
                })
                .Select(e2 => e2.spWorkflowAssociations.Select(spWorkflowAssociation => new WorkflowAssociationInfo()
                {
                    mWorkflowType = WorkflowType.ContentType,
                    mSPWorkflowAssociation = spWorkflowAssociation,
                    mSPList = e.spList,
                    mSPContentType = e2.spContentType
                })).SelectMany(it => it)
            }).SelectMany(e =>
            {
                // Each list's lazy sequence of content type entries is flattened here, and the
                // ToArray below is what actually walks the content type association collections.
                return (e.workflowInfos);
            }).ToArray();

            // Entries are concatenated in site, list, content type order, then filtered and sorted
            // by association Name; with onlyForRun true an association that allows manual start
            // but is disabled is dropped, and with onlyForRun false nothing is filtered.
            WorkflowAssociationInfo[] infos = new WorkflowAssociationInfo[][]{
                worflowInfos_Site,
                worflowInfos_List,
                worflowInfos_ContentType
            }.SelectMany(it2 => it2).Where(it => (onlyForRun ? (it.mSPWorkflowAssociation.AllowManual && it.mSPWorkflowAssociation.Enabled) : true)).OrderBy(it => it.mSPWorkflowAssociation.Name).ToArray();
            return infos;
        }

        /// <summary>
        /// Instances are matched to the association by comparing each workflow's AssociationId with
        /// the association's Id; any scope value other than the three handled cases leaves the
        /// empty array in place.
        /// </summary>
        public static Microsoft.SharePoint.Workflow.SPWorkflow[] GetWorkflows(Microsoft.SharePoint.SPWeb spWeb, WorkflowAssociationInfo workflowInfo, int? spListItemId)
        {
            var ret = new Microsoft.SharePoint.Workflow.SPWorkflow[0];
            switch (workflowInfo.mWorkflowType)
            {
                case WorkflowType.Site:
                    ret = spWeb.Workflows.Cast<Microsoft.SharePoint.Workflow.SPWorkflow>().Where(it => it.AssociationId == workflowInfo.mSPWorkflowAssociation.Id).ToArray();
                    break;
                case WorkflowType.List:
                case WorkflowType.ContentType:
                    // This empty array is always replaced by one of the two branches below.
                    var spListItems = new Microsoft.SharePoint.SPListItem[0];
                    if (!spListItemId.HasValue)
                    {
                        // Without an item ID every item from GetListItems is scanned, so the cost
                        // grows with the size of the list.
                        spListItems = GetListItems(workflowInfo.mSPList);
                    }
                    else
                    {
                        spListItems = new Microsoft.SharePoint.SPListItem[] { GetListItem(workflowInfo.mSPList, spListItemId.Value) };
                    }
                    // List and content type scopes share this path: the item's workflow
                    // collections are flattened and only those started from this association are
                    // kept.
                    ret = spListItems
                        .Select(spListItem => spListItem.Workflows.Cast<Microsoft.SharePoint.Workflow.SPWorkflow>())
                        .SelectMany(it2 => it2)
                        .Where(it => it.AssociationId == workflowInfo.mSPWorkflowAssociation.Id).ToArray();
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Returns null for a null association or when no matching config is found or an error
        /// occurs; errors are logged, not thrown.
        /// </summary>
        public static string GetWorkflowConfigXml(Microsoft.SharePoint.SPWeb spWeb, Microsoft.SharePoint.Workflow.SPWorkflowAssociation spWorkflowAssociation)
        {
            string ret = null;
            if (spWorkflowAssociation == null)
            {
                return ret;
            }
            // These plain values are read up front so the elevated delegate works from the site ID
            // and names rather than from the caller's association object; the base template name
            // is null when the association has no base template.
            var cachedValues = new
            {
                siteGuid = spWeb.Site.ID,
                spWorkflowAssociationName = spWorkflowAssociation.Name,
                spWorkflowAssociationBaseTemplateName = (spWorkflowAssociation.BaseTemplate == null) ? null : spWorkflowAssociation.BaseTemplate.Name
            };
            // Globally enabled associations are read under elevated privileges through a site and
            // web opened anew from the site ID, with GetWeb given null.
            if (spWorkflowAssociation.GloballyEnabled)
            {
                try
                {
                    // The delegate assigns the captured ret, so the value it finds is what this
                    // method returns after RunWithElevatedPrivileges finishes.
                    Microsoft.SharePoint.SPSecurity.CodeToRunElevated codeToRunElevated = () =>
                    {
                        try
                        {
                            // The temporary site and web are disposed as soon as the lookup ends.
                            using (Microsoft.SharePoint.SPSite tmpSpSite = GetSite(cachedValues.siteGuid))
                            using (Microsoft.SharePoint.SPWeb tmpSpWeb = GetWeb(tmpSpSite, null))
                            {
                                ret = GetWorkflowConfigXml(tmpSpWeb, cachedValues.spWorkflowAssociationName, cachedValues.spWorkflowAssociationBaseTemplateName);
                            }
                        }
                        catch (Exception ex)
                        {
                            // This catch handles failures inside the delegate; the outer catch
                            // handles failures raised by the elevation call itself, and both log
                            // the same message.
                            LogOSWriteError("Can't get workflow config." + Environment.NewLine + "spWorkflowAssociationName=" + cachedValues.spWorkflowAssociationName + ".", spWeb, ex);
                        }
                    };
                    Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(
                        codeToRunElevated
                        );
                }
                catch (Exception ex)
                {
                    LogOSWriteError("Can't get workflow config." + Environment.NewLine + "spWorkflowAssociationName=" + cachedValues.spWorkflowAssociationName + ".", spWeb, ex);
                }
            }
            else
            {
                // Associations that are not globally enabled are looked up directly on the
                // caller's web.
                ret = GetWorkflowConfigXml(spWeb, cachedValues.spWorkflowAssociationName, cachedValues.spWorkflowAssociationBaseTemplateName);
            }

            return ret;
        }

        /// <summary>
        /// Walks each subfolder of the web's Workflows folder and returns the raw text of the first
        /// config whose Template Name matches; any exception, including a malformed config in an
        /// earlier folder, stops the scan, is logged, and gives null even if a later folder would
        /// have matched.
        /// </summary>
        private static string GetWorkflowConfigXml(Microsoft.SharePoint.SPWeb spWeb, string spWorkflowAssociationName, string spWorkflowAssociationBaseTemplateName)
        {
            try
            {
                if (spWeb == null)
                {
                    throw new Exception("spWeb == null");
                }
                var workflowsFolder = spWeb.GetFolder("Workflows");
                if (workflowsFolder.Exists == false)
                {
                    throw new Exception("workflowsFolder.Exists == false");
                }
                // The subfolder collection is copied to an array before the loop.
                foreach (Microsoft.SharePoint.SPFolder workflowFolder in workflowsFolder.SubFolders.Cast<Microsoft.SharePoint.SPFolder>().ToArray())
                {
                    // Only the first file per folder ending in ".xoml.wfconfig.xml" is examined.
                    Microsoft.SharePoint.SPFile workflowConfigFile = workflowFolder.Files.Cast<Microsoft.SharePoint.SPFile>().Where(it => it.Name.EndsWith(".xoml.wfconfig.xml")).FirstOrDefault();
                    if (workflowConfigFile != null && workflowConfigFile.Exists)
                    {
                        // The file is read as UTF-8, or as the encoding its byte-order mark names.
                        string workflowConfigXml;
                        using (var streamReader = new System.IO.StreamReader(workflowConfigFile.OpenBinaryStream(), System.Text.Encoding.UTF8, true))
                        {
                            workflowConfigXml = streamReader.ReadToEnd();
                        }
                        if (Consts.mDebug)
                        {
                            LogOSWriteInformation("xml=" + workflowConfigXml);
                        }
                        string xmlConfigWorkflowName;
                        // With XmlResolver set to null, no external resources referenced by the
                        // document are fetched while loading.
                        var xmlDocument = new System.Xml.XmlDocument() { XmlResolver = null };
                        xmlDocument.LoadXml(workflowConfigXml);
                        // Takes the first Template element anywhere in the document, unlike the
                        // properties parser, which requires a WorkflowConfig parent.
                        System.Xml.XmlNode xmlNodeTemplate = xmlDocument.GetElementsByTagName("Template").Cast<System.Xml.XmlNode>().FirstOrDefault();
                        if (xmlNodeTemplate == null)
                        {
                            throw new Exception("xmlNodeTemplate == null");
                        }
                        System.Xml.XmlAttribute xmlAttributeName = xmlNodeTemplate.Attributes["Name"];
                        if (xmlAttributeName == null)
                        {
                            throw new Exception("xmlAttributeName == null");
                        }
                        xmlConfigWorkflowName = xmlAttributeName.Value;
                        if (xmlConfigWorkflowName == null)
                        {
                            throw new Exception("xmlConfigWorkflowName == null");
                        }
                        // Ordinal, case-sensitive comparison against both names: for association
                        // "Review" with base template "ReviewBase", a config whose Template Name
                        // is "ReviewBase" matches through the second test.
                        if (xmlConfigWorkflowName == spWorkflowAssociationName || xmlConfigWorkflowName == spWorkflowAssociationBaseTemplateName)
                        {
                            return workflowConfigXml;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogOSWriteError("Can't get workflow config." + Environment.NewLine + "spWorkflowAssociationName=" + spWorkflowAssociationName + ".", spWeb, ex);
            }
            return null;
        }

        /// <summary>
        /// Chains the config lookup with the parser; when no config is found the null XML produces
        /// the empty default result.
        /// </summary>
        public static WorkflowAssociationPropertiesInfo GetWorkflowAssociationPropertiesInfo(Microsoft.SharePoint.SPWeb spWeb, Microsoft.SharePoint.Workflow.SPWorkflowAssociation spWorkflowAssociation)
        {
            return GetWorkflowAssociationPropertiesInfo(GetWorkflowConfigXml(spWeb, spWorkflowAssociation));
        }

        public static WorkflowAssociationPropertiesInfo GetWorkflowAssociationPropertiesInfo(string xml)
        {
            // Defaults returned for null XML: an empty content type ID and no parameters.
            var ret = new WorkflowAssociationPropertiesInfo() { mContentTypeId = "", mWorkflowAssociationParameterInfos = new WorkflowAssociationParameterInfo[0] };

            if (xml == null)
            {
                return ret;
            }

            var xmlNodesParameter = new System.Xml.XmlNode[0];
            var xmlNodesFields = new System.Xml.XmlNode[0];

            var xmlDoc = new System.Xml.XmlDocument() { XmlResolver = null };
            // Malformed XML makes LoadXml throw an XmlException, which is not caught in this
            // method.
            xmlDoc.LoadXml(xml);

            // Only a Parameters element whose parent is Initiation counts, and only its element
            // children are kept, so comments and whitespace nodes are excluded.
            var tmpXmlNode_Parameters = xmlDoc.GetElementsByTagName("Parameters").Cast<System.Xml.XmlNode>().Where(it => it.ParentNode != null && it.ParentNode.Name == "Initiation").FirstOrDefault();
            if (tmpXmlNode_Parameters != null)
            {
                xmlNodesParameter = tmpXmlNode_Parameters.ChildNodes.OfType<System.Xml.XmlElement>().ToArray();
            }

            var tmpXmlNode_Fields = xmlDoc.GetElementsByTagName("Fields").Cast<System.Xml.XmlNode>().Where(it => it.ParentNode != null && it.ParentNode.Name == "Initiation").FirstOrDefault();
            if (tmpXmlNode_Fields != null)
            {
                xmlNodesFields = tmpXmlNode_Fields.ChildNodes.Cast<System.Xml.XmlNode>().ToArray();
            }

            // Reads the value of the first child node under a Default child: for a Default element
            // holding the text 5 this yields "5"; a missing Default or an element as the first
            // child yields null.
            Func<System.Xml.XmlNode, string> funcGetDefaultValue = xmlNode =>
            {
                var tmpXmlNode = xmlNode.ChildNodes.Cast<System.Xml.XmlNode>().Where(it4 => it4.Name == "Default").FirstOrDefault();
                if (tmpXmlNode != null)
                {
                    return tmpXmlNode.ChildNodes.Cast<System.Xml.XmlNode>().Select(it5 => it5.Value).FirstOrDefault();
                }
                return null;
            };

            // Choices are produced only when the parameter has a Format attribute and a CHOICES
            // child; each child becomes a display/value pair, so a choice with DisplayName "High"
            // and text 3 gives ("High", "3"), and without the attribute gives ("3", "3").
            Func<System.Xml.XmlNode, ValuesGroup<string, string>[]> funcGetChoices = xmlNode =>
            {
                var tmpXmlNode = xmlNode.ChildNodes.Cast<System.Xml.XmlNode>().Where(it4 => it4.Name == "CHOICES").FirstOrDefault();
                if (tmpXmlNode != null)
                {
                    if (xmlNode.Attributes.Cast<System.Xml.XmlAttribute>().Select(it8 => it8.Name).Contains("Format"))
                    {
                        return tmpXmlNode.ChildNodes
                            .Cast<System.Xml.XmlNode>()
                            .Select(xmlNodeChoice => new ValuesGroup<string, string>()
                            {
                                mVal1 = ((xmlNodeChoice.Attributes == null) || !xmlNodeChoice.Attributes.Cast<System.Xml.XmlAttribute>().Select(it => it.Name).Contains("DisplayName")) ? xmlNodeChoice.InnerText : xmlNodeChoice.Attributes["DisplayName"].Value,
                                mVal2 = xmlNodeChoice.InnerText,
                            })
                            .ToArray();
                    }
                }
                return new ValuesGroup<string, string>[0];
            };

            // Maps the scope text to a comma-separated list of principal kinds; any other value,
            // including one differing only in case, yields null.
            Func<string, string> funcGetSelectionSet = userSelectionScope =>
            {
                switch (userSelectionScope)
                {
                    case "PeopleOnly":
                        return "User,DL";
                    case "PeopleAndGroups":
                        return "User,DL,SecGroup,SPGroup";
                }
                return null;
            };

            // Parameters missing a Name or Type attribute are skipped; note that the Type
            // attribute goes to mValueType while the text of a Type child element goes to mType.
            ret.mWorkflowAssociationParameterInfos = xmlNodesParameter
                .Select(xmlNodeParameter => new
                {
                    xmlNodeParameter,
                    attributesNames = xmlNodeParameter.Attributes.Cast<System.Xml.XmlAttribute>().Select(it2 => it2.Name).ToArray()
                })
                .Where(e => e.attributesNames.Contains("Name") && e.attributesNames.Contains("Type"))
                .Select(e => 
                	new {
                        e.xmlNodeParameter,
                        childValues = (new {
                            displayName = e.xmlNodeParameter.ChildNodes.Cast<System.Xml.XmlNode>().Where(it3 => it3.Name == "DisplayName").Select(it4 => it4.InnerText).FirstOrDefault(),
                            defaultValue = funcGetDefaultValue(e.xmlNodeParameter),
                            type = e.xmlNodeParameter.ChildNodes.Cast<System.Xml.XmlNode>().Where(it3 => it3.Name == "Type").Select(it4 => it4.InnerText).FirstOrDefault(),
                            choices = funcGetChoices(e.xmlNodeParameter),
                            sharepointPeopleGroupId = e.xmlNodeParameter.ChildNodes.Cast<System.Xml.XmlNode>().Where(it4 => it4.Name == "SharepointGroup").Select(it5 => { int tmpId; return int.TryParse(it5.InnerText, out tmpId) ? (int?)tmpId : null; }).FirstOrDefault(),
                            selectionSet = e.xmlNodeParameter.ChildNodes.Cast<System.Xml.XmlNode>().Where(it4 => it4.Name == "UserSelectionScope").Select(it5 => it5.InnerText).Select(funcGetSelectionSet).FirstOrDefault()
                        })
                	}
                )
                .Select(e => new WorkflowAssociationParameterInfo()
                {
                    mName = e.xmlNodeParameter.Attributes["Name"].Value,
                    mDisplayName = e.childValues.displayName,
                    mType = e.childValues.type,
                    mValueType = e.xmlNodeParameter.Attributes["Type"].Value,
                    mDefaultValue = new ValuesGroup<string, string>() { mVal1 = "", mVal2 = e.childValues.defaultValue },
                    mChoices = e.childValues.choices,
                    mSharepointPeopleGroupId = e.childValues.sharepointPeopleGroupId,
                    mSelectionSet = e.childValues.selectionSet
                })
                .ToArray();

            // The content type ID comes from a Template whose parent is WorkflowConfig; if that
            // element or its ContentTypeID attribute is missing, an empty string is used.
            var tmpXmlNode_Template = xmlDoc.GetElementsByTagName("Template").Cast<System.Xml.XmlNode>().Where(it => it.ParentNode != null && it.ParentNode.Name == "WorkflowConfig").FirstOrDefault();
            ret.mContentTypeId = (tmpXmlNode_Template == null || !tmpXmlNode_Template.Attributes.Cast<System.Xml.XmlAttribute>().Select(it => it.Name).Contains("ContentTypeID")) ? "" : tmpXmlNode_Template.Attributes["ContentTypeID"].Value;

            return ret;
        }

        public static string GetWorkflowAssociationPropertiesEventDataXmlFromValues(string[] installedSharepointProductsNames, WorkflowAssociationParameterInfo[] workflowParameterInfos, System.Collections.Generic.Dictionary<string, ValuesGroup<string, string>> workflowParamValues)
        {
            // The flag is true if any parameter type is in the extended types list or any
            // installed product name is in the product list; for example, no extended types plus
            // one listed product still gives true.
            bool extendedParams =
                workflowParameterInfos.Where(it => Consts.mWorkflowParamTypesExtended.Contains(it.mType)).Count() > 0 ||
                installedSharepointProductsNames.Where(it => Consts.mSharepointProductsNamesAdvancedWorkflowInitiationDataXml.Contains(it)).Count() > 0;

            return GetWorkflowAssociationPropertiesEventDataXmlFromValues(extendedParams, workflowParameterInfos, workflowParamValues);
        }
    }
}
