/*
 * String constants for the lab automation feature. They give the audit trail user name, the event
 * type tags, and the reason codes.
 */
namespace Flash.Features.Business.LabAutomation.Abstractions.Models;

public static class Constants
{
    public static class AuditTrail
    {
        public const string LAB_AUTOMATION_USER_NAME = "Lab Automation";
    }

    /// <summary>
    /// Each value equals its own name, and the acknowledge subclasses return these values from
    /// EventType, so renaming a value changes the tag that gets sent.
    /// </summary>
    public static class EventType
    {
        public const string DRAWER_BOOKED = "DRAWER_BOOKED";

        public const string DRAWER_BOOKING_NOT_RELEASED = "DRAWER_BOOKING_NOT_RELEASED";

        public const string DRAWER_BOOKING_RELEASED = "DRAWER_BOOKING_RELEASED";

        public const string DRAWER_OPENED = "DRAWER_OPENED";
        public const string DRAWER_OPENED_MANUALLY = "DRAWER_OPENED_MANUALLY";

        public const string DRAWER_NOT_OPENED = "DRAWER_NOT_OPENED";

        public const string DRAWER_CLOSED = "DRAWER_CLOSED";
        public const string DRAWER_CLOSED_MANUALLY = "DRAWER_CLOSED_MANUALLY";

        public const string DRAWER_NOT_CLOSED = "DRAWER_NOT_CLOSED";

        public const string EXPERIMENT_PROCESSING_STARTED = "EXPERIMENT_PROCESSING_STARTED";

        public const string EXPERIMENT_ABORTED = "EXPERIMENT_ABORTED";
    }

    /// <summary>
    /// Reason codes are plain strings that equal their names, and no code shown reads them, so
    /// their values are the only contract to keep.
    /// </summary>
    public static class Reason
    {
        public const string NO_ACTIVE_BOOKING = "NO_ACTIVE_BOOKING";

        public const string UNKNOWN_ISSUE = "UNKNOWN_ISSUE";

        public const string NO_ENOUGH_DISK_SPACE = "NO_ENOUGH_DISK_SPACE";

        public const string NO_PLATE = "NO_PLATE";

        public const string NO_MATCHING_BARCODES = "NO_MATCHING_BARCODES";

        public const string ISSUE_WITH_LINKING_PLATE = "ISSUE_WITH_LINKING_PLATE";

        public const string OTHER_DRAWER_OPENED_BY_COMMAND = "OTHER_DRAWER_OPENED_BY_COMMAND";

        public const string PLATE_INVALID_STATE = "PLATE_INVALID_STATE";

        public const string INVALID_MODULE_ID = "INVALID_MODULE_ID";
    }
}
