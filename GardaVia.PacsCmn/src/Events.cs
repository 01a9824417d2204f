namespace GardaVia.PacsCmn
{
    using System;

	/// <summary>
	/// Delegates used by connectors to raise their events.
	/// </summary>
	public delegate void ConnectionLostEventHandler(object args);
	public delegate void ConnectionEstablishedEventHandler(object args);
	public delegate void DeviceStatusChangeEventHandler(DeviceStatusChangeEvent statusChangeEventArgs);

	/// <summary>
	/// Raised when this SDK has an exception to report
	/// </summary>
	/// <param name="ex">The exception that this SDK needs to report</param>
	public delegate void ErrorReceivedEventHandler(Exception ex);

	/// <summary>
	/// Generic form for hardware events of any payload type.
	/// </summary>
	public delegate void HardwarEventReceivedHandler<T>(T obj);

	public delegate void GenericEventHandler(IHardwareEvent overrideEventArgs);

	public delegate void ReaderModeChangeEventHandler(ReaderModeChangeEvent overrideEventArgs);

	public delegate void PacsBadgeDeletedEventHandler(PacsBadgeDeletedEventArgs args);
	public delegate void PacsCardholderDeletedEventHandler(PacsCardholderDeletedEventArgs args);

	/// <summary>
	/// Receives the monitor that stopped.
	/// </summary>
	public delegate void PacsMonitoringStoppedEvent(PacsMonitor sender);

	public delegate void PacsApiStatusChangeEvent(PacsApiStatusChangeNotification notification);
}
