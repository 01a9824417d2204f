namespace GardaVia.PacsCmn.Interfaces
{
    using System.Threading.Tasks;

    /// <summary>
    /// Provides an interface for a DAX Command Center configured output.
    /// </summary>
    public interface IOutput : IAccessControlBaseObject, IHardwareDevice
    {
        /// <summary>
        /// Gets or sets the ID of the panel to which the output belongs.
        /// </summary>
        string PanelId { get; set; }
        /// <summary>
        /// Activates the output.
        /// </summary>
        void Activate();
        /// <summary>
        /// Asynchronously activates the output.
        /// </summary>
        /// <returns>A task to conduct the asynchronous operation.</returns>
        Task AcitvateAsync();
        /// <summary>
        /// Deactivates the output.
        /// </summary>
        void Deactivate();
        /// <summary>
        /// Asynchronously deactivates the output.
        /// </summary>
        /// <returns>A task to conduct the asynchronous operation.</returns>
        Task DeactivateAsync();
        /// <summary>
        /// Pulses the output using the settings configured in DAX.
        /// </summary>
        void Pulse();
        /// <summary>
        /// Asynchronously pulses the output using the settings configured in DAX.
        /// </summary>
        /// <returns>A task to conduct the asynchronous operation.</returns>
        Task PulseAsync();
    }
}
