/*
 * Holds product name, product version and a version string as plain settable properties.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;
using System;

namespace GardaVia.LnlOpenAccess
{
    public class Version
    {
        public string product_name { get; set; }
        public string product_version { get; set; }
        public string version { get; set; }
    }
}
