using System;

namespace GardaVia.Licensing
{
    /// <summary>
    /// Marks whether a licence property is shown in the licence information, under which name and
    /// in which format.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ShowInLicenseInfoAttribute : Attribute
    {
        public enum FormatType
        {
            EnumDescription,
            DateTime,
            String
        }

        public ShowInLicenseInfoAttribute(bool show)
        {
            Show = show;
        }

        public ShowInLicenseInfoAttribute(bool show, string displayName, FormatType format)
            : this(show)
        {
            DisplayName = displayName;
            Format = format;
        }

        public bool Show { get; }
        public string DisplayName { get; }
        public FormatType Format { get; }
    }
}
