/*
 * Plain data holders with public fields that describe workflow associations, their parameters and
 * where they are attached, with no behavior of their own.
 */
namespace JalroVan {
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Workflow;

    public class WorkflowAssociationPropertiesInfo
    {
        public string mContentTypeId;
        public WorkflowAssociationParameterInfo[] mWorkflowAssociationParameterInfos;
    }


    public class WorkflowAssociationParameterInfo
    {
        public string mName;
        public string mType;
        public string mValueType;
        public ValuesGroup<string, string> mDefaultValue;
        public ValuesGroup<string, string>[] mChoices;
        /// <summary>
        /// Nullable, so a parameter can carry no group id.
        /// </summary>
        public int? mSharepointPeopleGroupId;
        public string mSelectionSet;
    }


    /// <summary>
    /// Groups an association with earlier associations and the list or content type it belongs to,
    /// together with a WorkflowType.
    /// </summary>
    public class WorkflowAssociationInfo
    {
        public SPWorkflowAssociation mSPWorkflowAssociation;
        public SPWorkflowAssociation[] mSPWorkflowAssociationsHistory;
        public SPList mSPList;
        public SPContentType mSPContentType;
        public WorkflowType mWorkflowType;
    }
}
