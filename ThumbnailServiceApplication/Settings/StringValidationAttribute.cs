using System;

namespace ThumbnailServiceApplication.Settings
{
    
    /// <summary>
    /// Settings without this attribute accept any string.
    /// </summary>
    public class StringValidationAttribute : Attribute
    {

        /// <summary>
        /// If true - string should be Not null nor empty to be valid
        /// </summary>
        public bool NotNullOrEmpty
        {
            get; set;
        }

        /// <summary>
        /// String should satisfy the regular expression to be valid - default is all
        /// </summary>
        public string Regex
        {
            get; set;
        }
    }
}
