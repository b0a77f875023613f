/*
 * The four points before and after retrieving a plate from, or storing it to, a location, each
 * with a description phrase.
 */
using System.ComponentModel;

namespace Flash.Features.Business.PlateProcessing.Operator
{
    public enum PlateMoveState
    {
        [Description("before retrieve from")] BeforeRetrieve,
        [Description("after retrieve from")] AfterRetrieve,
        [Description("before store to")] BeforeStore,
        [Description("after store to")] AfterStore
    }
}
