/*
 * Category codes, each the round base of a numbered block: TaskStatus 4000 heads the 4001–4005
 * plate task statuses, StateChange 4100 the 4101-onward reasons, and likewise for profile types
 * and synchronization.
 */
using System.ComponentModel;

namespace Flash.DataModel.Database.Enums
{
    public enum BaseEnum
    {
        [Description("Master: Task Type of Current Profile")]
        ProfileType = 1000,

        [Description("Master: Plate Task Status")]
        TaskStatus = 4000,

        [Description("Master: Reason for Plate Task State Change")]
        StateChange = 4100,

        [Description("Master: Synchronization Activity")]
        SynchronizationActivity = 5000,

        [Description("Master: Synchronization Status")]
        SynchronizationStatus = 5100,

        /// <summary>
        /// SynchronizationAuditEnum does not follow this pattern; its values start at 1.
        /// </summary>
        [Description("Slave: Synchronization Audit")]
        SynchronizationAudit = 6000,

        [Description("Master: Supported Role")]
        SupportedRole = 9000
    }
}
