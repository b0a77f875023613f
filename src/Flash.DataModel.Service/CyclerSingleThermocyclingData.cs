namespace Flash.DataModel.Service
{
    /// <summary>
    /// The cycler whose servicing heat logs are backed up.
    /// </summary>
    public class CyclerSingleThermocyclingData
    {
        public string ModuleName { get; set; }
    }
}
