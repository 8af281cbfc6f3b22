/*
 * Data holders for workflow association settings: an optional content type ID and, for each
 * parameter, its name, display name, type, value type, default value, choices, people group ID and
 * selection set.
 */
using Microsoft.SharePoint.Workflow;

namespace My
{
    public class WorkflowAssociationPropertiesInfo
    {
        public string mContentTypeId; /* or null */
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
