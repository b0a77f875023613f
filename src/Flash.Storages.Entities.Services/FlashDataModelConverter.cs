/*
 * Converts stored synchronization task entities into task-parameter objects and into
 * synchronization query records. A task becomes a parameter by trying a fixed chain of
 * legacy-model parsers. The first parser that accepts it supplies the object, and notifications
 * and scheduled support-package uploads then get extra fields copied or parsed from the task.
 * Tasks that no parser accepts become a NotSupportedFlashTaskParam carrying the task's id,
 * activity, run step and creation date. The JSON converter passed to the constructor is used only
 * to read cycling info from the Parameter4 of notifications.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Flash.DataModel.Database.Interface;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;
using Flash.Storages.Entities.Services.Interfaces;
using Flash.Utils.Serialization.Json;
using Newtonsoft.Json;
using IFlashImageTransferStateNotification = Flash.DataModel.Suite.IFlashImageTransferStateNotification;
using IFlashNotification = Flash.DataModel.Suite.IFlashNotification;
using IFlashNotificationWithError = Flash.DataModel.Suite.IFlashNotificationWithError;
using IFlashNotificationWithErrorUnion = Flash.DataModel.Suite.IFlashNotificationWithErrorUnion;
using IFlashPlateToUpload = Flash.DataModel.Suite.IFlashPlateToUpload;
using IFlashScheduledSupportPckgToUpload = Flash.DataModel.Database.Interface.IFlashScheduledSupportPckgToUpload;
using SynchronizationQuery = Flash.Storages.Entities.LegacyModel.SynchronizationQuery;

namespace Flash.Storages.Entities.Services
{
    public class FlashDataModelConverter : IFlashDataModelConverter
    {
        private readonly IJsonConverter _jsonConverter;

        public FlashDataModelConverter(IJsonConverter jsonConverter)
        {
            _jsonConverter = jsonConverter;
        }


        public IReadOnlyList<IFlashTaskParam> ConvertSynchronizationTasksToIFlashTasksParam(
            IEnumerable<SynchronizationTask> source)
        {
            var list = new List<IFlashTaskParam>();

            // A null source yields an empty list instead of an exception. Otherwise each item is
            // converted in source order, so the output has exactly one entry per input task,
            // unsupported ones included.
            if (source == null) return list;

            foreach (var item in source)
            {
                list.Add(ConvertSynchronizationTaskToIFlashTaskParam(item));
            }

            return list;
        }

        public IFlashTaskParam ConvertSynchronizationTaskToIFlashTaskParam(
            SynchronizationTask synchronizationTask)
        {
            IFlashTaskParam result = null;
            if (!CanParseToIFlashTaskParam(synchronizationTask, out result))
                return new NotSupportedFlashTaskParam(synchronizationTask.Id,
                    synchronizationTask.SynchronizationActivity, synchronizationTask.RunStepId,
                    synchronizationTask.CreatedDate.DateTime);

            // The first matching case wins, so an object implementing both interfaces would only
            // be filled as a notification. Any other parsed type is returned exactly as its parser
            // produced it.
            switch (result)
            {
                case IFlashNotification notification:
                    FillIFlashNotification(ref notification, synchronizationTask);
                    break;
                case IFlashScheduledSupportPckgToUpload flashUploadPackage:
                    FillIFlashScheduledSupportPckgToUpload(ref flashUploadPackage, synchronizationTask);
                    break;
            }

            return result;
        }

        public IReadOnlyList<ISynchronizationQuery> ConvertSynchronizationTasksToISynchronizationQuery(
            IEnumerable<SynchronizationTask> source)
        {
            var list = new List<ISynchronizationQuery>();

            if (source == null) return list;

            // CreatedDate is stamped with the current UTC time at conversion, not copied from the
            // task. A missing Parameter4 becomes an empty string, while a missing plate leaves
            // both PlateUuid and PlateBarcode null.
            list.AddRange(source.Select(syncTask => new SynchronizationQuery
            {
                Id = syncTask.Id,
                PlateUuid = syncTask.FlashPlate?.PlateUuid,
                PlateBarcode = syncTask.FlashPlate?.PlateBarcode,
                RunStepId = syncTask.RunStepId,
                SynchronizationActivityId = (int)syncTask.SynchronizationActivity,
                SynchronizationStatusId = (int)syncTask.SynchronizationStatus,
                Parameter4 = syncTask.Parameter4 ?? String.Empty,
                Path = syncTask.Path,
                CreatedDate = DateTime.UtcNow
            }));

            return list;
        }

        private static bool CanParseToIFlashTaskParam(
            SynchronizationTask syncTask, out IFlashTaskParam result)
        {
            result = null;

            // Because || short-circuits, the parsers run in this order, and the first one
            // returning true decides the result; later parsers are never called for that task.
            return LegacyModel.FlashImageToUpload.TryParse(syncTask, ref result)
                   || LegacyModel.FlashImageTransferStateNotification.TryParse(syncTask, ref result)
                   || LegacyModel.FlashNotification.TryParse(syncTask, ref result)
                   || LegacyModel.FlashPlateToUpload.TryParse(syncTask, ref result)
                   || LegacyModel.FlashRegisterInstrument.TryParse(syncTask, ref result)
                   || LegacyModel.FlashPlateLock.TryParse(syncTask, ref result)
                   || LegacyModel.FlashScheduledSupportPckgToUpload.TryParse(syncTask, ref result)
                   || LegacyModel.FlashAuditTrailTask.TryParse(syncTask, ref result)
                   || LegacyModel.FlashLabwareFilesSynchronization.TryParse(syncTask, ref result);
        }


        private void FillIFlashNotification(ref IFlashNotification notification,
            SynchronizationTask syncTask)
        {
            try
            {
                notification.EstimatedRemainingRunDuration = syncTask.Notification.EstimatedRemainingRunDuration;
                notification.EstimatedRemainingStepDuration = syncTask.Notification.EstimatedRemainingStepDuration;
                notification.Notification = syncTask.Notification.Status;
                // Image transfer state notifications keep whatever Error their parser gave them;
                // every other notification takes the stored notification error.
                if (notification is not IFlashImageTransferStateNotification)
                    notification.Error = syncTask.Notification.Error;

                if (!string.IsNullOrEmpty(syncTask.Parameter4))
                {
                    var cyclingInfo = _jsonConverter.DeserializeObject<CyclingInfo>(syncTask
                        .Parameter4);
                    // A null cycling index becomes 0. When Parameter4 is null or empty, LastCycle
                    // and ModuleName are left as the parser set them.
                    notification.LastCycle = cyclingInfo.ProfileCyclingIndex ?? 0;
                    notification.ModuleName = cyclingInfo.TcModuleName;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the copying above, such as a task with no Notification or
                // malformed cycling JSON, is rethrown as a NotSupportedTaskException carrying the
                // activity and the task id, with the original exception kept as the inner one.
                throw new Exceptions.NotSupportedTaskException(
                    syncTask.SynchronizationActivity,
                    syncTask.Id, ex);
            }
        }

        private static void FillIFlashScheduledSupportPckgToUpload(
            ref IFlashScheduledSupportPckgToUpload flashUploadPackage, SynchronizationTask syncTask)
        {
            if (string.IsNullOrWhiteSpace(syncTask.Parameter4))
                return;

            // Parameter4 is read as "from,to". A value with only one part leaves both dates
            // unchanged, and any parts after the second are ignored.
            var timeRange = syncTask.Parameter4.Split(',');

            if (timeRange.Length < 2)
                return;

            // Parsing with the invariant culture keeps the accepted format independent of the
            // machine's locale. An unparsable part throws a FormatException, which this method
            // does not catch.
            flashUploadPackage.FromDate = DateTime.Parse(timeRange[0], CultureInfo.InvariantCulture);
            flashUploadPackage.ToDate = DateTime.Parse(timeRange[1], CultureInfo.InvariantCulture);
        }
    }
}
