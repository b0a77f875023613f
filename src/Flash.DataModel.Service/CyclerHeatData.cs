namespace Flash.DataModel.Service
{
    /// <summary>
    /// A servicing heat of a cycler: target temperature (deg C), ramping speed (deg C/s), hold duration (s).
    /// </summary>
    public class CyclerHeatData
    {
        public float TargetTemperature { get; set; }

        public float RampingSpeed { get; set; }

        public int Duration { get; set; }
    }
}
