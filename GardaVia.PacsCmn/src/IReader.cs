/*
 * Contract for a reader: its panel, opening the door, and setting and reading its mode and
 * hardware status.
 */
namespace GardaVia.PacsCmn
{
    using System;
    using System.Threading.Tasks;

    public interface IReader : IAccessControlBaseObject, IHardwareDevice
    {
        IPanel GetPanel();

        string ReaderID { get; set; }
        string PanelID { get; set; }

        DateTime? LastReaderModeChangeTime { get; set; }

        void OpenDoor();

        Task OpenDoorAsync();

        /// <summary>
        /// startTime and endTime default to null and priority to 75.
        /// </summary>
        void SetReaderMode(DoorAccessModes mode, DateTime? startTime = null, DateTime? endTime = null, int? priority = 75);

        Task SetReaderModeAsync(DoorAccessModes mode, DateTime? startTime = null, DateTime? endTime = null, int? priority = 75);

        IReaderAccessMode GetReaderAccessMode();

        Task<IReaderAccessMode> GetReaderAccessModeAsync();

        IReaderHardwareStatus GetHardwareStatus();

        Task<IReaderHardwareStatus> GetHardwareStatusAsync();
    }
}
