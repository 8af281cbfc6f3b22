/*
 * Exceptions that keep a reference to the setting they concern. InvalidSettingValueException<T>
 * also keeps a value and SettingFormatException a source string, and both put the setting's name
 * and that value in the message.
 */
using System;

namespace ThumbnailServiceApplication.Settings
{
    public class SettingException : Exception
    {
        public SettingException(SettingBase setting, string message)
            : base(message)
        {
            Setting = setting;
        }

        public SettingBase Setting { get; private set; }
    }

    // Invalid value exception
    public class InvalidSettingValueException<T> : SettingException
    {
        /// <summary>
        /// setting.Name is read while the base message is built, so a null setting throws
        /// NullReferenceException here.
        /// </summary>
        public InvalidSettingValueException(SettingBase setting, T value)
            : base(setting, string.Format("Invalid setting value. Name: {0}, Value: {1}", setting.Name, value))
        {
            Value = value;
        }

        public T Value { get; private set; }
    }

    // Setting format exception
    public class SettingFormatException : SettingException
    {
        public SettingFormatException(SettingBase setting, string sourceStr)
            : base(setting, string.Format("Invalid setting format. Name: {0}, SourceStr: {1}", setting.Name, sourceStr))
        {
            SourceStr = sourceStr;
        }

        public string SourceStr { get; private set; }
    }
}
