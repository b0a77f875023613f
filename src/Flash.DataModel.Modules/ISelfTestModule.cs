using Flash.Features.Business.Maintenance.SelfTesting.Abstractions;
using System;
using System.Threading;

namespace Flash.DataModel.Modules
{
    /// <summary>
    /// A module able to run a self test
    /// </summary>
    public interface ISelfTestModule : IModule
    {
        /// <summary>
        /// Returns void, so results arrive only through progressReport.
        /// </summary>
        void StartSelfTest(IProgress<InstrumentTestReport> progressReport, bool isExtendedTest, CancellationToken cancellationToken);
    }
}
