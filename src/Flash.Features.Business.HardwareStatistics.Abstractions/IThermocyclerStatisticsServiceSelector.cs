/*
 * Exposes thermocycler statistics services keyed by name, plus a method that adds a service for a
 * given name and returns it.
 */
namespace Flash.Features.Business.HardwareStatistics.Abstractions;

public interface IThermocyclerStatisticsServiceSelector
{
    Dictionary<string, IThermocyclerStatisticsService> TcStatisticsServices { get; }

    IThermocyclerStatisticsService AddNewStatisticService(string tcName);
}
