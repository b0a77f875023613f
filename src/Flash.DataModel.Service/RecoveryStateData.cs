namespace Flash.DataModel.Service
{
    /// <summary>
    /// What the start-up recovery found: whether it failed and whether a drawer slot it needed was taken.
    /// </summary>
    public class RecoveryStateData
    {
        public bool RecoveryFailed { get; set; }

        public bool DrawerOccupied { get; set; }
    }

    public class DrawerSlotInfo
    {
    }
}
