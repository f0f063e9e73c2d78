/*
 * Declares small data holders and a template helper. The ValuesGroup classes bundle one to five
 * public, mutable values; the list-item helpers use ValuesGroup<string, object> for field/value
 * pairs. TemplateControl turns a fixed set of controls into an ITemplate. WorkflowAssociationInfo
 * describes a workflow association with its list or content type and defines equality on it, and
 * the last two classes carry association parameter data.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using My;
using System;
using System.Collections.Generic;
using System.Web.UI;

namespace My
{
  /// <summary>
  /// No equality or hashing is defined, so two groups compare by reference even when their values
  /// match.
  /// </summary>
  public class ValuesGroup<T1>
  {
    public T1 mVal1;
  }

  public class ValuesGroup<T1, T2>
  {
    public T1 mVal1;
    public T2 mVal2;
  }

  public class ValuesGroup<T1, T2, T3>
  {
    public T1 mVal1;
    public T2 mVal2;
    public T3 mVal3;
  }

  public class ValuesGroup<T1, T2, T3, T4>
  {
    public T1 mVal1;
    public T2 mVal2;
    public T3 mVal3;
    public T4 mVal4;
  }

  public class ValuesGroup<T1, T2, T3, T4, T5>
  {
    public T1 mVal1;
    public T2 mVal2;
    public T3 mVal3;
    public T4 mVal4;
    public T5 mVal5;
  }

  public class TemplateControl : ITemplate
  {
    public TemplateControl(System.Web.UI.Control[] controls) { mControls = controls; }

    /// <summary>
    /// Adds the very instances passed to the constructor, not copies. Instantiating the template in
    /// a second container moves them there, since an ASP.NET control has only one parent.
    /// </summary>
    public void InstantiateIn(System.Web.UI.Control container)
    {
      Array.ForEach(mControls, it => { container.Controls.Add(it); });
    }

    private System.Web.UI.Control[] mControls;
  }

  public class WorkflowAssociationInfo
  {
    public SPWorkflowAssociation mSPWorkflowAssociation;
    public SPList mSPList;
    public SPContentType mSPContentType;
    public WorkflowType mWorkflowType;
    /// <summary>
    /// Compares type and, for List or ContentType workflows only, the list IDs, ignoring the
    /// association itself. Both arguments, and in those cases both lists, must be non-null.
    /// </summary>
    public static bool EqualsWithoutAssociation(WorkflowAssociationInfo first, WorkflowAssociationInfo second)
    {
      return first.mWorkflowType == second.mWorkflowType && (((first.mWorkflowType == WorkflowType.List) || (first.mWorkflowType == WorkflowType.ContentType)) ? (first.mSPList.ID == second.mSPList.ID) : true);
    }

    public static bool operator !=(WorkflowAssociationInfo workflowAssociationInfo1, WorkflowAssociationInfo workflowAssociationInfo2)
    {
      return !(workflowAssociationInfo1 == workflowAssociationInfo2);
    }

    /// <summary>
    /// When both are non-null, compares type and association Id, then list ID only if the first has
    /// a list, and content type Id only if the first has one. A null there on the first side
    /// therefore matches anything. Static Equals does the null checks without re-entering this
    /// operator: two nulls are equal, and one null is not.
    /// </summary>
    public static bool operator ==(WorkflowAssociationInfo workflowAssociationInfo1, WorkflowAssociationInfo workflowAssociationInfo2)
    {
      return !Equals(workflowAssociationInfo1, null) && !Equals(workflowAssociationInfo2, null)
        ? workflowAssociationInfo1.mWorkflowType == workflowAssociationInfo2.mWorkflowType && workflowAssociationInfo1.mSPWorkflowAssociation.Id == workflowAssociationInfo2.mSPWorkflowAssociation.Id && (workflowAssociationInfo1.mSPList != null ? (workflowAssociationInfo1.mSPList.ID == workflowAssociationInfo2.mSPList.ID) : true) && ((workflowAssociationInfo1.mSPContentType != null) ? (workflowAssociationInfo1.mSPContentType.Id == workflowAssociationInfo2.mSPContentType.Id) : true)
        : Equals(workflowAssociationInfo1, workflowAssociationInfo2);
    }
  }

  public class WorkflowAssociationPropertiesInfo
  {
    public string mContentTypeId;
    public WorkflowAssociationParameterInfo[] mWorkflowAssociationParameterInfos;
  }

  public class WorkflowAssociationParameterInfo
  {
    public string mName;
    public string mDisplayName;
    public string mType;
    public string mValueType;
    public ValuesGroup<string, string> mDefaultValue;
    public ValuesGroup<string, string>[] mChoices;
    public int? mSharepointPeopleGroupId;
    public string mSelectionSet;
  }
}
