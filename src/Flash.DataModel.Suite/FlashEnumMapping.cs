/*
 * Turns an instrument notification name plus an error code into the task-history category to
 * record. Parsing ignores case, and any name that doesn't parse gives _IGNORE_. Notifications
 * about the run, the plate leaving the instrument and image transfer are also ignored. Only the
 * priming, cycling and imaging steps produce STARTED or COMPLETED entries. The parsed status is
 * also returned through the out parameter so callers can act on the exact notification.
 */
using Flash.DataModel.Tasks;

namespace Flash.DataModel.Suite
{
    public static class FlashEnumMapping
    {
        public static TaskHistoryType GetTaskHistoryType(string notification, int error, out NotificationStatus notificationStatus)
        {
            // On failure TryParse leaves notificationStatus at the enum's default value, so
            // callers should check the returned type before trusting it.
            var parseSuccess = System.Enum.TryParse(notification, true, out notificationStatus);
            if (!parseSuccess)
            {
                return TaskHistoryType._IGNORE_;
            }

            switch (notificationStatus)
            {
                case NotificationStatus.LOADED:
                case NotificationStatus.RUN_STARTED:
                case NotificationStatus.RUN_COMPLETED:
                case NotificationStatus.REMOVED_FROM_INSTRUMENT:
                case NotificationStatus.IMAGE_TRANSFER_STARTED:
                case NotificationStatus.IMAGE_TRANSFER_COMPLETED:
                    return TaskHistoryType._IGNORE_;

                case NotificationStatus.PRIMING_COMPLETED:
                case NotificationStatus.CYCLING_COMPLETED:
                case NotificationStatus.IMAGING_COMPLETED:
                    return TaskHistoryType.COMPLETED;

                case NotificationStatus.PRIMING_STARTED:
                case NotificationStatus.CYCLING_STARTED:
                case NotificationStatus.IMAGING_STARTED:
                    return TaskHistoryType.STARTED;

                case NotificationStatus.RUN_STOPPED:
                    // Any non-zero error counts as a failure. For example, RUN_STOPPED with error
                    // 0 gives ABORTED, while error 7 or -1 gives FAILED.
                    return error == 0 ? TaskHistoryType.ABORTED : TaskHistoryType.FAILED;
            }

            // Reached by parsed values that no case lists, so new enum members are ignored until
            // they are mapped here.
            return TaskHistoryType._IGNORE_;
        }
    }
}
