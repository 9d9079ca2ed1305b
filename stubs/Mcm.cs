/*
 * Small replacement for the MCM library's settings API, written from what McmSettings uses. One
 * live settings object is made per type and handed out by Instance, so an option changed on it is
 * read at once by the next check. The attributes only hold what the settings class gives them;
 * there is no menu and nothing is written to disk. It is not MCM.
 */
using System;

namespace MCM.Abstractions.Base.Global
{
    public abstract class GlobalSettings<T> where T : GlobalSettings<T>, new()
    {
        private static T _instance;

        public static T Instance => _instance ?? (_instance = new T());

        public abstract string Id { get; }

        public abstract string DisplayName { get; }

        public virtual string FolderName => string.Empty;

        public virtual string FormatType => "json";
    }

    public abstract class AttributeGlobalSettings<T> : GlobalSettings<T> where T : GlobalSettings<T>, new()
    {
    }
}

namespace MCM.Abstractions.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingPropertyGroupAttribute : Attribute
    {
        public SettingPropertyGroupAttribute(string groupName)
        {
            GroupName = groupName;
        }

        public string GroupName { get; }
    }

    /// <summary>
    /// The range and format stay 0, 0 and null for an option that has none.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class BaseSettingPropertyAttribute : Attribute
    {
        protected BaseSettingPropertyAttribute(string displayName, float minValue = 0f, float maxValue = 0f, string valueFormat = null)
        {
            DisplayName = displayName;
            MinValue = minValue;
            MaxValue = maxValue;
            ValueFormat = valueFormat;
        }

        public string DisplayName { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        public string ValueFormat { get; }
        public int Order { get; set; }
        public bool RequireRestart { get; set; } = true;
        public string HintText { get; set; } = string.Empty;
    }
}

namespace MCM.Abstractions.Attributes.v2
{
    public sealed class SettingPropertyBoolAttribute : BaseSettingPropertyAttribute
    {
        public SettingPropertyBoolAttribute(string displayName) : base(displayName)
        {
        }
    }

    public sealed class SettingPropertyIntegerAttribute : BaseSettingPropertyAttribute
    {
        public SettingPropertyIntegerAttribute(string displayName, int minValue, int maxValue, string valueFormat)
            : base(displayName, minValue, maxValue, valueFormat)
        {
        }
    }

    public sealed class SettingPropertyFloatingIntegerAttribute : BaseSettingPropertyAttribute
    {
        public SettingPropertyFloatingIntegerAttribute(string displayName, float minValue, float maxValue, string valueFormat)
            : base(displayName, minValue, maxValue, valueFormat)
        {
        }
    }
}
