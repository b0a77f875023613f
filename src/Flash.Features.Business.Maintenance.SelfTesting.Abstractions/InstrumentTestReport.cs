namespace Flash.Features.Business.Maintenance.SelfTesting.Abstractions
{
    /// <summary>
    /// One line of a module's self test.
    /// </summary>
    public class InstrumentTestReport
    {
    }
}

namespace Flash.Features.Business.Maintenance.SelfTesting.Abstractions.Bus
{
    public class InstrumentTestReportEventArgs : System.EventArgs
    {
        public InstrumentTestReportEventArgs(InstrumentTestReport report)
        {
            Report = report;
        }

        public InstrumentTestReport Report { get; }
    }
}
