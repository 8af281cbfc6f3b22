using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Web.UI;
using Microsoft.SharePoint.Administration;

namespace ThumbnailServiceApplication.Settings {

	/// <summary>
	/// A class representing a single application setting.
	/// Contains name and value of the setting.
	/// </summary>
	public abstract class SettingBase
	{
		#region Fields

		/// <summary>
		/// Attributes of the field that declares the setting. Null until SetAttributes runs, and
		/// then every lookup reports not found.
		/// </summary>
		IEnumerable<object> m_attributes;
		#endregion

		#region Ctor

		protected SettingBase()
		{
			AdditionalControls = new List<Control>();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Name of the setting without prefix.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Parent application.
		/// </summary>
		public ThumbnailServiceApplication Application { get; set; }

		/// <summary>
		/// Error text of the setting.
		/// </summary>
		public string ErrorText { get; protected set; }
				
		public List<Control> AdditionalControls { get; private set; }
		#endregion

		#region Funcs

		/// <summary>
		/// Returns the textual string representation of the setting that could be stored
		/// in database and converted back using <see cref="SetFromStringValue"/> method.
		/// </summary>
		/// <returns>String that could be stored in in database and converted back using 
		/// <see cref="SetFromStringValue"/> method.</returns>
		public override string ToString()
		{
			return GetStringValue();
		}

		/// <summary>
		/// Gets a value, that indicates if the parameter of type string is valid 
		/// for current setting.
		/// </summary>
		/// <param name="value">Value as string.</param>
		/// <returns>True if the value string is valid setting value.</returns>
		public abstract bool IsValidValueString(string value);

		/// <summary>
		/// Sets setting value from a string.
		/// </summary>
		/// <param name="value">Value of the setting to be set as string.</param>
		public abstract void SetFromStringValue(string value);


		/// <summary>
		/// Gets a textual string representation of the setting that could be stored
		/// in database and converted back using <see cref="SetFromStringValue"/> method.
		/// </summary>
		/// <returns>String that could be stored in in database and converted back using 
		/// <see cref="SetFromStringValue"/> method.</returns>
		public abstract string GetStringValue();

		/// <summary>
		/// Return object value
		/// </summary>
		public abstract object ValueAsObject { get; }

		#region Attributes

		internal void SetAttributes(IEnumerable<object> attributes)
		{
			m_attributes = attributes;
		}

		/// <summary>
		/// Throws instead of returning null when the attribute is required.
		/// </summary>
		protected T GetAttribute<T>() where T : class
		{
			T retVal;

			if (!TryGetAttribute(out retVal))
			{
				throw new InvalidOperationException(
					string.Format(CultureInfo.InvariantCulture, "Expecting an associated {0} attribute with setting", typeof(T).Name));
			}

			return retVal;
		}


		internal static T GetAttribute<T>(FieldInfo field) where T : class
		{
			T retVal;

			if (!TryGetAttribute(field, out retVal))
			{
				throw new InvalidOperationException(
					string.Format(CultureInfo.InvariantCulture, "Expecting an associated {0} attribute with setting", typeof(T).Name));
			}

			return retVal;
		}
		internal bool TryGetAttribute<T>(out T attribute) where T : class
		{
			return TryGetAttribute(m_attributes, out attribute);
		}
		internal static bool TryGetAttribute<T>(FieldInfo field, out T attribute) where T : class
		{
			return TryGetAttribute(field.GetCustomAttributes(false), out attribute);
		}

		/// <summary>
		/// The first attribute assignable to T wins; later ones are ignored.
		/// </summary>
		private static bool TryGetAttribute<T>(IEnumerable<object> attributes, out T attribute) where T : class  
		{
			attribute = null;

			if (attributes == null)
				return false;

			foreach (var attr in attributes)
			{
				attribute = attr as T;
				if (attribute != null)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Walks up the base types until it finds a generic type whose first type argument is an
		/// enum. Returns null if none exists.
		/// </summary>
		internal static Type GetSettingEnumType(Type settingType)
		{
			if (settingType.IsGenericType && settingType.GetGenericArguments()[0].IsEnum)
			{
				return settingType.GetGenericArguments()[0];
			}

			if (settingType.BaseType != null)
			{
				return GetSettingEnumType(settingType.BaseType);
			}

			return null;
		}


		internal virtual UIControlType ControlType
		{
			get { return UIControlType.TextBox; }
		}

		#endregion

		
		#endregion
	}
}
