/*
 * Enumerates the reasons an attempt to give a person access can fail. Each member except Cancelled
 * carries a System.ComponentModel Description holding readable text for that reason.
 */
namespace GardaVia.PacsCmn
{
    using System.ComponentModel;

    /// <summary>
    /// Members take the values 0 through 9 in declaration order, so reordering or inserting members
    /// changes the number behind every later reason.
    /// </summary>
    public enum AccessAssignmentFailureReason
    {
        [Description("Unknown error reason. See Error Message object.")]
        UnknownError,
        [Description("The Person does not have any Active Badges.")]
        NoActiveBadges,
        [Description("The Person has the maximum number of Access Assignments already and none can be removed.")]
        MaxAssignments,
        [Description("Access Level was not found.")]
        AccessLevelNotFound,
        [Description("This Access is already assigned.")]
        AlreadyAssigned,
        [Description("A temporary access assignment already exists and starts sooner than this request.")]
        TempAssignedSooner,
        [Description("Another access assignment for this level is less restrictive so this request will be skipped.")]
        CurrentLessRestrictive,
        [Description("Another access assignment for this level starts sooner than this one but ends earlier. ")]
        Postponed,
        [Description("Either the Room or Access Level for this request has been marked disabled. ")]
        ObjectDisabled,
        /// <summary>
        /// Cancelled has no Description attribute, unlike every other member.
        /// </summary>
        Cancelled
    }
}
