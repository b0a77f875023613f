using Flash.DataModel.Database.Enums;
using Flash.Storages.Entities.LegacyModel;

namespace Flash.DataModel.Suite
{
    /// <summary>
    /// A queued synchronization task whose activity no legacy task type parses; the synchronizer cancels it.
    /// </summary>
    public sealed class NotSupportedFlashTaskParam : FlashTaskParamBase, IFlashTaskParam
    {
        public NotSupportedFlashTaskParam(int id, SynchronizationActivityEnum synchronizationActivity, int runStepId, DateTime createdDate)
            : base(null, runStepId, 0, createdDate)
        {
            SynchronizationActivity = synchronizationActivity;
            SetId(id);
        }

        public SynchronizationActivityEnum SynchronizationActivity { get; }
    }
}
