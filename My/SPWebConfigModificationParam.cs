/*
 * Holds the values of one web.config modification, and Fill copies all of them, including the
 * fixed Owner, onto an SPWebConfigModification. Fill only sets properties; adding the modification
 * anywhere is left to the caller.
 */
using System;
using Microsoft.SharePoint.Administration;

namespace My
{
    public class SPWebConfigModificationParam
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public uint Sequence { get; set; }
        /// <summary>
        /// Readonly and the same for every instance, so each modification filled from this class
        /// carries this owner.
        /// </summary>
        public readonly string Owner = @"SHAREPOINT\System";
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
}
