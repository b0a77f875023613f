/*
 * Holds a single mutable error count that HardwareStatistic and its subclasses inherit.
 */
namespace Flash.Features.Business.HardwareStatistics.Abstractions.Models;

public class ErrorCounterStatistic
{
    public int ErrorCounter { get; set; }
}
