/*
 * Enumerations for the access-control integration, covering access results, reader modes,
 * multimedia kinds, area and panel kinds, badge settings, hardware statuses and software event
 * kinds. The file also declares the callback interface that a business-event subscriber
 * implements.
 */
using System;

namespace GardaVia.LnlOpenAccess
{
    public enum AccessResults
    {
        Other,
        Unknown,
        Granted,
        Denied,
        NotApplicable
    };

    /// <summary>
    /// Locked through Automatic take 0 to 7 by position, while Pulse is 9 and Default is 100, so 8
    /// has no name.
    /// </summary>
    public enum ReaderAccessMode
    {
        Locked,
        CardOnly,
        CardOrPin,
        CardAndPin,
        Unlocked,
        FacilityCodeOnly,
        CypherLock,
        Automatic,
        Default= 100,
        Pulse=9,
    }

    /// <summary>
    /// The multimedia object kinds of Lnl_MultimediaObject (Object/Type pairs); the common
    /// ImageTypes of PacsCmn is a different list.
    /// </summary>
    public enum ImageTypes
    {
        HEADSHOT,
        THUMBNAIL,
        VISITOR,
        UNDEFINED
    }

    public enum AreaTypes
    {
        Other,
        Unknown,
        LocalArea,
        GlobalArea,
        HazardousLocation,
        SafeLocation,
    }

    public enum AlarmPanelTypes
    {
        LNL1100 = 129,
        LNL1200 = 130,
        LNL1320e = 234,
    }

    /// <summary>
    /// Values are explicit, and 4 and 6 have no name.
    /// </summary>
    public enum BadgeIdAllocationTypes
    {
        Automatic = 1,
        FromCardholderID = 2,
        ManualEntry = 3,
        InternalCardholderID = 5,
        FASCN = 7,
        ImportFromCard = 8,
    }

    public enum BadgeTypeClasses
    {
        Standard,
        Temporary,
        Visitor,
        Guest,
        SpecialPurpose,
    }

    public enum DeactivationDateTypes
    {
        None,
        Exact,
        After
    };

    public enum FieldAccessType
    {
        Edit,
        View,
        Read,
        none
    }

    /// <summary>
    /// Masked is 256, apart from the 0 to 5 range, and the enum has no Flags attribute.
    /// </summary>
    public enum InputHardwareStatus
    {
        Secure = 0,
        Active = 1,
        GroundFault = 2,
        ShortFault = 3,
        OpenFault = 4,
        GeneralFault = 5,
        Masked = 256
    }

    public enum OutputHardwareStatus
    {
        Secure = 0,
        Active = 1,
    }

    /// <summary>
    /// The values are powers of two, but without Flags a combined value prints as a number from
    /// ToString.
    /// </summary>
    public enum PanelHardwareStatus
    {
        Online = 1,
        OptionsMismatch = 2,
        CabinetTamper = 4,
        PowerFail = 8,
        DownloadingFirmware = 16,
    }

    /// <summary>
    /// Bits combine with |; for example, Online | DoorHeld is 1 + 64 = 65, and ToString lists both
    /// names.
    /// </summary>
    [Flags]
    public enum ReaderHardwareStatus
    {
        Online = 1,
        OptionsMismatch = 2,
        CabinetTamper = 4,
        PowerFail = 8,
        ReaderTamper = 16,
        DoorForced = 32,
        DoorHeld = 64,
        Aux1Active = 128,
        Aux2Active = 256,
        /// <summary>
        /// Aux3Active is 1024, so bit 512 is skipped after Aux2Active.
        /// </summary>
        Aux3Active = 1024,
        BiometricVerify = 2048,
        DoorContactGroundFault = 4096,
        DoorContactShortFault = 8192,
        DoorContactOpenFault = 16384,
        DoorContactGenericFault = 32768,
        RexGroundFault = 65536,
        RexShortFault = 131072,
        RexOpenFault = 262144,
        RexGenericFault = 524288,
        FirstCardUnlock = 1048576,
        ExtendedHeld = 2097152,
        CipherMode = 4194304,
        LowBattery = 8388608,
        MotorStalled = 16777216,
        ReadHeadOffline = 33554432,
        MRDTOffline = 67108864,
        DoorContactOffline = 134217728,
    }

    public enum SoftwareEventType
    {
        Add,
        Modify,
        Delete,
    }
    public enum TimeAndAttendanceType
    {
        NotUsed,
        Entrance,
        Exit,
    }

    /// <summary>
    /// Callbacks for a business-event subscription: each event arrives as a property dictionary,
    /// and separate calls report connection loss and recovery, exceptions and management messages.
    /// </summary>
    public interface IBusinessEventSubscriberHandler
    {
        void OnBusinessEventReceived(System.Collections.Generic.IDictionary<string, object> eventProperties);
        void OnConnectionLost();
        void OnConnectionEstablished();
        void OnExceptionRaised(Exception exception);
        void OnManagementEvent(string message);
    }
}
