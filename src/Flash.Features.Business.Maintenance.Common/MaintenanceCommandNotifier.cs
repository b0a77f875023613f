/*
 * Declares a single generic hook for publishing maintenance progress under a topic.
 */
namespace Flash.Features.Business.Maintenance.Common
{
    public interface IMaintenanceCommandNotifier
    {
        void ReportMaintenanceProgress<T>(string topic, T obj);
    }
}
