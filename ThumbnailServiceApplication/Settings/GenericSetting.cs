/*
 * Typed base for settings. Value reads the value stored under Name through Application, falling
 * back to a SettingDefaultValueAttribute value, and writes it back through SetSettingValue. String
 * input passes through the subclass's ParseValue and ValidateValue before it is stored.
 */
using System;

namespace ThumbnailServiceApplication.Settings {
	/// <summary>
	/// Base class for all generic application settings
	/// </summary>
	/// <typeparam name="T">Type of the setting</typeparam>
	public abstract class GenericSetting<T> : SettingBase
	{
        protected abstract T ParseValue(string value);
		protected abstract bool ValidateValue(T value);

		/// <summary>
		/// Stored strongly-typed value
		/// </summary>
		public T Value
		{
			get
			{
				var retVal = GetDefaultValue();
				// retVal is preloaded with the default and passed by ref, so it is returned
				// unchanged unless TryGetSettingValue overwrites it.
				Application.TryGetSettingValue(Name, ref retVal, IsValueSerialized);
				return retVal;
			}

			set { Application.SetSettingValue(Name, value,true,IsValueSerialized); }
		}

        protected virtual T GetDefaultValue()
        {
            SettingDefaultValueAttribute attribute;

            if (!TryGetAttribute(out attribute))
            {
                return default(T);
            }

            // A default of the wrong type is ignored: a boxed int on a long setting yields 0L.
            return attribute.Value is T ? (T)attribute.Value : default(T);
        }

        public override string GetStringValue()
        {
            return Value.ToString();
        }

        public override void SetFromStringValue(string value)
        {
            var parsedValue = ParseValue(value);

            if (!ValidateValue(parsedValue))
            {
                // An invalid parsed value throws, and the stored value is left untouched.
                throw new InvalidSettingValueException<T>(this, parsedValue);
            }
            Value = parsedValue;
        }

        /// <summary>
        /// Only setting, format and overflow exceptions become false; any other exception
        /// propagates.
        /// </summary>
        public override bool IsValidValueString(string value)
        {
            try
            {
                var parsedValue = ParseValue(value);
                return ValidateValue(parsedValue);
            }
            catch (SettingException)
            {
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

		public override object ValueAsObject
		{
			get { return Value; }
		}

		protected bool IsValueSerialized { get; set; }
	}
}
