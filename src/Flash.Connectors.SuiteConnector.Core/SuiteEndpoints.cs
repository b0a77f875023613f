/*
 * Holds relative endpoint paths: two fixed audit-trail paths and string.Format templates for
 * instrument plate calls. In the templates, {0} is filled first and {1}, where present, second.
 */
using System;

namespace Flash.Connectors.SuiteConnector.Core
{
    internal static class SuiteEndpoints
    {
        public const string AUDIT_TRAIL_HEALTH_CHECK = "audit-trail/v0/health";
        public const string AUDIT_TRAIL_POST_EVENTS = "instrument/v0/audit-trail/events";

        internal static class Templates
        {
            /// <summary>
            /// Using an Obsolete template raises a compiler warning, and each one has a V2
            /// counterpart below.
            /// </summary>
            [Obsolete] public const string INSTRUMENT_GET_PLATE = "{0}plate{1}";
            [Obsolete] public const string INSTRUMENT_POST_PLATE = "{0}plate";
            public const string INSTRUMENT_GET_PLATE_UUID_V2 = "{0}v2/plate/{1}";
            /// <summary>
            /// Here {1} follows "plate" with no slash, unlike the UUID template, so the caller
            /// supplies any separator.
            /// </summary>
            public const string INSTRUMENT_GET_PLATE_V2 = "{0}v2/plate{1}";
            public const string INSTRUMENT_POST_PLATE_V2 = "{0}v2/plate";
            public const string INSTRUMENT_LOCK_PLATE_V2 = "{0}v2/lockPlate/{1}";
            /// <summary>
            /// Unlock has no V2 form and uses the unversioned lockPlate path, while lock uses
            /// v2/lockPlate.
            /// </summary>
            public const string INSTRUMENT_UNLOCK_PLATE = "{0}lockPlate/{1}";
            public const string INSTRUMENT_PLATE_BARCODE = "{0}plate-barcode/{1}";
        }
    }
}
