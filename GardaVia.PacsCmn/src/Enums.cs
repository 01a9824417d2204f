/*
 * Shared enumerations for door and reader modes, output commands, API status, system kinds, API
 * kinds and the source of a reader mode change.
 */
namespace GardaVia.PacsCmn
{
	/// <summary>
	/// Locked through Default take 0 through 8 by position; Unknown and PinOnly have explicit
	/// values outside that run.
	/// </summary>
	public enum DoorAccessModes
	{
		Locked,
		CardOnly,
		CardOrPin,
		CardAndPin,
		Unlocked,
		FacilityCodeOnly,
		CypherLock,
		Automatic,
		Default,
		Unknown = 153, //(10011001)
		PinOnly = 256
	}


	public enum OutputMode
	{
		Deactivate,
		Activate,
		Pulse,
	}

	/// <summary>
	/// Online is 0, so an unset PacsApiStatus reads as Online.
	/// </summary>
	public enum PacsApiStatus
	{

		Online = 0,
		Offline = 1,
		Unknown = 2,
		ServiceRestartInitiated = 3,
		ServiceRestartComplete = 4,
		ServiceRestartFailed = 5,
		Restoring = 6

	}

	public enum PacsTypes
	{
		LenelOnGuard = 1,
		Feenics = 2,
		S2NetBox = 3,
		AMAG = 4,
		Genetec = 5,
		SoftwareHouse = 6,
		ProWatch = 7,
		Brivo = 8,
		RS2 = 9,
		Avigilon = 10,
		HoneywellEbi = 11,
		Gallagher = 12,
		BluBox = 13,
		DataWatch = 14,
		Sateon = 15,
		Genea = 16,
		Kastle = 17,
		Velocity = 18,
		HanwhaVms = 19
	}

	/// <summary>
	/// Values are explicit, so declaration order does not matter; GenericApi (3) is the default API
	/// kind in PacsApiJsonConfig.
	/// </summary>
	public enum PacsApis
	{
		DataConduIT = 1,
		OpenAccess = 4,
		GenericApi = 3,
		Soap = 2,
		REST = 5
	}

	/// <summary>
	/// Values are explicit and not contiguous; Unknown is 0, so an unset initiator reads as
	/// Unknown.
	/// </summary>
	public enum ReaderModeChangeInitiator
	{
		DAXTemporary = 3,
		PacsUser = 4,
		PacsScheduledMode = 5,
		DAXSchedule = 6,
		GenericEvent = 8,
		PacsScheduledAction = 9,
		PacsSystemConfiguration = 21,
		PacsPanelDownload = 22,
		OverrideEnded = 99,
		ReaderTimezoneMonitorService = 10,
		Function = 11,
		Unknown = 0
	}
}
