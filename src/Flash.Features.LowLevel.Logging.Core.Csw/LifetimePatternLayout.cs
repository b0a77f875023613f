/*
 * Gives the lifetime log a fixed header naming its eight semicolon-separated columns, followed by
 * a newline.
 */
using System;
using log4net.Layout;

namespace Flash.Features.LowLevel.Logging.Core.Csw
{
    public class LifetimePatternLayout : PatternLayout
    {
        public override string Header =>
            "utc date time;plate barcode;run status;error code on plate;error name on plate;module name;error code on module;error name on module" +
            Environment.NewLine;
    }
}
