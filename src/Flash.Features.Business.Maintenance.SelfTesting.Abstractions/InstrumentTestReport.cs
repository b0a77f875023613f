namespace Flash.Features.Business.Maintenance.SelfTesting.Abstractions
{
    /// <summary>
    /// One line of a module's self test.
    /// </summary>
    public class InstrumentTestReport
    {
        private InstrumentTestReport(InstrumentTestReportType type, string message)
        {
            Type = type;
            Message = message;
        }

        public InstrumentTestReportType Type { get; }

        public string Message { get; }

        /// <summary>
        /// A heading: what the test does next.
        /// </summary>
        public static InstrumentTestReport PreProcess(string message) => new(InstrumentTestReportType.PreProcess, message);

        /// <summary>
        /// A result the test read.
        /// </summary>
        public static InstrumentTestReport Success(string message) => new(InstrumentTestReportType.Success, message);

        public override string ToString() => Message;
    }

    public enum InstrumentTestReportType
    {
        PreProcess,
        Success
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
