namespace GardaVia.CCure
{
    /// <summary>
    /// Namespace of the door actions (UnLockDoor, LockDoor, MomentaryUnLockDoor) sent to
    /// Actions/ExecuteAction.
    /// </summary>
    public static class CCureActions
    {
        public const string NameSpace = "SoftwareHouse.NextGen.Common.Actions";
    }
}
