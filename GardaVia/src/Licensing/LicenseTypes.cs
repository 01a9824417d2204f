/*
 * License kinds, each carrying a Description attribute that matches its name.
 */
using System.ComponentModel;

namespace GardaVia.Licensing
{
    public enum LicenseTypes
    {
        [Description("Unknown")]
        Unknown,
        [Description("Single")]
        Single,
        [Description("Volume")]
        Volume
    }
}
