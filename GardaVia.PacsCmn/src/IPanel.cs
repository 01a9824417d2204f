/*
 * Contract for a panel: list its readers and read or refresh its hardware status.
 */
namespace GardaVia.PacsCmn
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IPanel : IAccessControlBaseObject, IHardwareDevice
    {
        string PanelID { get; set; }
        IEnumerable<IReader> GetReaders();

        Task<IEnumerable<IReader>> GetReadersAsync();

        IPanelHardwareStatus GetHardwareStatus();

        Task<IPanelHardwareStatus> GetHardwareStatusAsync();

        void UpdateHardwareStatus();

        Task UpdateHardwareStatusAsync();
    }
}
