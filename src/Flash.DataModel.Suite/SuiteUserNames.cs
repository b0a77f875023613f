namespace Flash.DataModel.Suite
{
    /// <summary>
    /// User names written in the synchronization tasks that no logged user triggers.
    /// </summary>
    public static class SuiteUserNames
    {
        public const string System = "System";
    }
}
