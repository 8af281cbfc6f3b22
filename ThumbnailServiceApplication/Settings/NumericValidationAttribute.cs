/*
 * Validation attributes that carry numeric bounds for settings. NumericValidationAttribute reads
 * Min, Max and Irregular from the concrete attribute by reflection, so a subclass only has to
 * declare those three properties, as IntValidationAttribute does. FloatValidationAttribute derives
 * directly from Attribute and has none of these accessors.
 */
using System;
using System.Reflection;

namespace ThumbnailServiceApplication.Settings
{
    abstract class NumericValidationAttribute : Attribute
    {
        public T GetMin<T>()
        {
            return GetProperty<T>("Min");
        }

        public T GetMax<T>()
        {
            return GetProperty<T>("Max");
        }

        public T GetIrregular<T>()
        {
            return GetProperty<T>("Irregular");
        }

        /// <summary>
        /// The property type must equal T exactly. On IntValidationAttribute, GetMin&lt;int&gt;()
        /// returns the int, but GetMin&lt;long&gt;() throws InvalidOperationException because the
        /// boxed value is an int. NonPublic is included because the subclass properties are
        /// internal.
        /// </summary>
        private T GetProperty<T>(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentException("propertyName is null or empty");

            Type type = GetType();
            PropertyInfo prop = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (prop == null)
                throw new InvalidOperationException(string.Format("Property with name: {0} not found", propertyName));

            object value = prop.GetValue(this, null);
            if (value == null)
                throw new InvalidOperationException(string.Format("Unable to get property: {0}", propertyName));

            if(value.GetType() != typeof(T))
                throw new InvalidOperationException(
                    string.Format("Invalid requested type: {0}, but property type {1}. Property name: {2}", 
                        typeof(T), value.GetType(), propertyName));
            return (T)value;
        }
    }

    class IntValidationAttribute : NumericValidationAttribute
    {
        /// <summary>
        /// The irregular value defaults to the minimum, so IntValidation(10, int.MaxValue) allows
        /// exactly the range 10 to int.MaxValue.
        /// </summary>
        internal IntValidationAttribute(int minValue, int maxValue) : this(minValue, maxValue, minValue)
        {}

        internal IntValidationAttribute(int minValue, int maxValue, int irregularValue)
        {
            Min = minValue;
            Max = maxValue;
            Irregular = irregularValue;
        }

        internal int Irregular { get; private set; }
        internal int Max { get; private set; }
        internal int Min { get; private set; }
    }

    class FloatValidationAttribute : Attribute
    {
        internal FloatValidationAttribute(float minValue, float maxValue)
            : this(minValue, maxValue, minValue)
        { }

        internal FloatValidationAttribute(float minValue, float maxValue, float irregularValue)
        {
            Min = minValue;
            Max = maxValue;
            Irregular = irregularValue;
        }

        internal float Irregular { get; private set; }
        internal float Max { get; private set; }
        internal float Min { get; private set; }
    }
}
