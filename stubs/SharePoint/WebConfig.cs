// Stand-in for the host program's web.config modifications: a web application keeps its list,
// and applying it records the list as the one in force (the host reads it to register modules).
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public sealed class SPWebConfigModification
    {
        public enum SPWebConfigModificationType { EnsureChildNode, EnsureAttribute, EnsureSection }

        public SPWebConfigModification()
        {
        }

        public SPWebConfigModification(string name, string xpath)
        {
            Name = name;
            Path = xpath;
        }

        public string Name { get; set; }

        public string Path { get; set; }

        public string Owner { get; set; }

        public uint Sequence { get; set; }

        public SPWebConfigModificationType Type { get; set; }

        public string Value { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} at {2} (owner {3}): {4}", Type, Name, Path, Owner, Value);
        }
    }

    public partial class SPWebService
    {
        /// <summary>Puts every web application's modification list in force.</summary>
        public void ApplyWebConfigModifications()
        {
            foreach (var webApplication in WebApplications)
                webApplication.AppliedWebConfigModifications = webApplication.WebConfigModifications.ToList();
        }
    }
}
