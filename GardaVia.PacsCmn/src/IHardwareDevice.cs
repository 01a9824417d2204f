/*
 * Name and id shared by panels, readers, doors and outputs.
 */
namespace GardaVia.PacsCmn
{
    using System.Collections.Generic;

    public interface IHardwareDevice
    {
        string Name { get; set; }

        string DeviceID { get; set; }

        /// <summary>
        /// Returns key fields as name-value pairs; duplicate names are allowed.
        /// </summary>
        List<KeyValuePair<string, string>> GetKeyFieldValues();
    }
}
