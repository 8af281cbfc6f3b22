/*
 * Parses numeric setting text with Convert.ChangeType, which uses the current culture and throws
 * on non-numeric text. A value is accepted if it lies inside the attribute's Min to Max range or
 * equals its Irregular value. With no attribute, every value passes.
 */
using System;

namespace ThumbnailServiceApplication.Settings
{
    public class NumericSetting<T> : GenericSetting<T> where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
    {
        protected override T ParseValue(string value)
        {
            object convvalue = Convert.ChangeType(value, typeof(T));
            if (convvalue == null)
            {
                throw new SettingFormatException(this, value);
            }
            return (T)convvalue;
        }

        protected override bool ValidateValue(T value)
        {
            NumericValidationAttribute attrib;
            TryGetAttribute(out attrib);
            return (attrib == null) ||
                   (value.CompareTo(attrib.GetMin<T>()) >= 0 && value.CompareTo(attrib.GetMax<T>()) <= 0) ||
                    value.CompareTo(attrib.GetIrregular<T>()) == 0;
        }
    }
}
