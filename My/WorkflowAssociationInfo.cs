/*
 * Describes a workflow association together with its list, content type and WorkflowType. The ==
 * operator compares the kind, the association Id, and the list and content type IDs.
 * EqualsWithoutAssociation ignores the association and compares only the kind and, where it
 * applies, the list.
 */
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint;

namespace My
{
    public class WorkflowAssociationInfo
    {
        public SPWorkflowAssociation mSPWorkflowAssociation;
        public SPList mSPList;
        public SPContentType mSPContentType;
        public WorkflowType mWorkflowType;

        /// <summary>
        /// Both arguments must be non-null. Different kinds give false. Kinds other than List or
        /// ContentType are equal once the kinds match. For List or ContentType, the mSPList IDs are
        /// compared, so both need mSPList set.
        /// </summary>
        public static bool EqualsWithoutAssociation(WorkflowAssociationInfo first, WorkflowAssociationInfo second)
        {
            if (first.mWorkflowType != second.mWorkflowType)
                return false;

            return (first.mWorkflowType != WorkflowType.List && first.mWorkflowType != WorkflowType.ContentType) ? true : first.mSPList.ID == second.mSPList.ID;
        }
        /// <summary>
        /// Defined through == so that the two operators always give opposite results.
        /// </summary>
        public static bool operator !=(WorkflowAssociationInfo workflowAssociationInfo1, WorkflowAssociationInfo workflowAssociationInfo2)
        {
            return !(workflowAssociationInfo1 == workflowAssociationInfo2);
        }
        /// <summary>
        /// Two nulls are equal, and one null against an object is not. After that both need
        /// mSPWorkflowAssociation. List and content type IDs are compared only when the left
        /// operand has them set.
        /// </summary>
        public static bool operator ==(WorkflowAssociationInfo workflowAssociationInfo1, WorkflowAssociationInfo workflowAssociationInfo2)
        {
            if (ReferenceEquals(workflowAssociationInfo1, null) || ReferenceEquals(workflowAssociationInfo2, null))
                return ReferenceEquals(workflowAssociationInfo1, workflowAssociationInfo2);

            return (
                workflowAssociationInfo1.mWorkflowType == workflowAssociationInfo2.mWorkflowType &&
                workflowAssociationInfo1.mSPWorkflowAssociation.Id == workflowAssociationInfo2.mSPWorkflowAssociation.Id &&
                (workflowAssociationInfo1.mSPList != null ? workflowAssociationInfo1.mSPList.ID == workflowAssociationInfo2.mSPList.ID : true) &&
                (workflowAssociationInfo1.mSPContentType == null ? true : workflowAssociationInfo1.mSPContentType.Id == workflowAssociationInfo2.mSPContentType.Id)
            );
        }
    }
}
