/*
 * Holds six integer counters, one per named filter colour; ImagerStatistic keeps one instance for
 * each of its two wheels.
 */
namespace Flash.Features.Business.HardwareStatistics.Abstractions.Models;

public class FilterWheelStatistic
{
    public int Crimson { get; set; }

    public int Green { get; set; }

    public int Orange { get; set; }

    public int Red { get; set; }

    public int Yellow { get; set; }

    public int FarRed { get; set; }
}
