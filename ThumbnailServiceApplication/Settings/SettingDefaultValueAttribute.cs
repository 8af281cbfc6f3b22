/*
 * Carries a setting's default value as an object; constructing it with null throws
 * ArgumentNullException.
 */
using System;

namespace ThumbnailServiceApplication.Settings
{
    class SettingDefaultValueAttribute : Attribute
    {
        public SettingDefaultValueAttribute(object value)
        {
            if ((Value = value) == null)
                throw new ArgumentNullException("value");
        }

        public object Value { get; set; }
    }
}
