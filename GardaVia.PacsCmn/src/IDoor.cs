/*
 * Contract for a door: open it, set and read its access mode, read its hardware status, and list
 * its readers, each with a synchronous and an asynchronous form.
 */
namespace GardaVia.PacsCmn
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IDoor : IAccessControlBaseObject, IHardwareDevice
    {
        string PanelID { get; set; }
        string DoorID { get; set; }

        void OpenDoor();

        Task OpenDoorAsync();
        /// <summary>
        /// Mode is typed as object, so the accepted values are left to the implementation.
        /// </summary>
        void SetAccessMode(object mode);

        Task SetAccessModeAsync(object mode);
        IDoorAccessMode GetAccessMode();

        Task<IDoorAccessMode> GetAccessModeAsync();

        /// <summary>
        /// forceUpdate defaults to false.
        /// </summary>
        IDoorHardwareStatus GetStatus(bool forceUpdate = false);

        Task<IDoorHardwareStatus> GetStatusAsync(bool forceUpdate = false);

        List<IReader> Readers { get; }

    }
}
