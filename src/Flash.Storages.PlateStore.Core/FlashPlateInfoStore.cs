/*
 * Keeps the plate info of each drawer slot in memory and pushes each change made through the
 * notifier methods to the UI over SignalR. All reads and writes of the map take one lock, and
 * lookups by barcode or uuid scan a sorted copy of the map. The notifier methods change the map
 * first, send the message after releasing the lock and complete synchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flash.DataModel.Suite;
using Flash.Infrastructure.SignalRMessaging.Abstractions;
using Flash.Infrastructure.SignalRMessaging.Abstractions.Models;
using Flash.Storages.PlateStore.Abstractions;

namespace Flash.Storages.PlateStore.Core
{
    /// <summary>
    /// The plate infos of the loaded plates, kept in memory by drawer slot. Each change made through
    /// <see cref="IFlashPlateUpdateNotifier"/> is sent to the UI (SignalR topics "PlateInfoUpdated", "PlateInfoCleared").
    /// </summary>
    public sealed class FlashPlateInfoStore : IFlashPlateInfoRepository, IFlashPlateUpdateNotifier
    {
        /// <summary>
        /// Topic of the messages carrying a slot with its new plate info.
        /// </summary>
        public const string UPDATED_TOPIC = "PlateInfoUpdated";
        /// <summary>
        /// Topic of the messages carrying a cleared slot with a null plate info.
        /// </summary>
        public const string CLEARED_TOPIC = "PlateInfoCleared";

        private readonly ISignalRMessageSender _sender;
        private readonly Dictionary<(int DrawerId, int SlotIndex), FlashPlateInfo> _plates = new();
        private readonly object _sync = new();

        public FlashPlateInfoStore(ISignalRMessageSender sender)
        {
            _sender = sender;
        }

        public FlashPlateInfo GetPlateInfoByBarcode(string barcode)
        {
            // An empty barcode finds nothing. Otherwise the result is the first slot, in drawer
            // and slot order, whose info has this barcode.
            return string.IsNullOrEmpty(barcode) ? null : Find(p => p.Barcode == barcode)?.FlashPlateInfo;
        }

        public FlashPlateInfo GetPlateInfoByUuid(string uuid)
        {
            return string.IsNullOrEmpty(uuid) ? null : Find(p => p.Uuid == uuid)?.FlashPlateInfo;
        }

        public FlashPlateInfo GetPlateInfoByLocalization(int drawerId, int slotIndex)
        {
            lock (_sync)
            {
                return _plates.GetValueOrDefault((drawerId, slotIndex));
            }
        }

        public IEnumerable<FlashPlateInfo> GetPlatesByDrawerId(int drawerId)
        {
            return GetAllPlateInfosWithLocalization().Where(p => p.DrawerId == drawerId).Select(p => p.FlashPlateInfo).ToList();
        }

        public IEnumerable<FlashPlateInfoWithLocalization> GetAllPlateInfosWithLocalization()
        {
            lock (_sync)
            {
                // Keys sort by drawer, then slot, so (1,2) and (0,5) come out as (0,5), (1,2). The
                // list is built inside the lock, so callers enumerate it after the lock is
                // released.
                return _plates.OrderBy(p => p.Key)
                    .Select(p => new FlashPlateInfoWithLocalization(p.Key.DrawerId, p.Key.SlotIndex, p.Value))
                    .ToList();
            }
        }

        public void UpdatePlateInfoByBarcode(string barcode, FlashPlateInfo flashPlateInfo)
        {
            // Changes the stored info without sending anything to the UI. An unknown barcode
            // changes nothing.
            Replace(barcode, flashPlateInfo);
        }

        public Task NotifyUpdatePlateAt(int drawerId, int slotIndex, FlashPlateInfo flashPlateInfo)
        {
            lock (_sync)
            {
                _plates[(drawerId, slotIndex)] = flashPlateInfo;
            }

            Send(UPDATED_TOPIC, new FlashPlateInfoWithLocalization(drawerId, slotIndex, flashPlateInfo));
            return Task.CompletedTask;
        }

        public Task NotifyUpdatePlateByBarcode(string barcode, FlashPlateInfo flashPlateInfo)
        {
            var updated = Replace(barcode, flashPlateInfo);
            // A message goes out only when some slot held the barcode.
            if (updated != null)
            {
                Send(UPDATED_TOPIC, updated);
            }

            return Task.CompletedTask;
        }

        public Task NotifyClearPlateAt(int drawerId, int slotIndex)
        {
            lock (_sync)
            {
                _plates.Remove((drawerId, slotIndex));
            }

            // The clear message goes out even if the slot held no plate.
            Send(CLEARED_TOPIC, new FlashPlateInfoWithLocalization(drawerId, slotIndex, null));
            return Task.CompletedTask;
        }

        private FlashPlateInfoWithLocalization Replace(string barcode, FlashPlateInfo flashPlateInfo)
        {
            lock (_sync)
            {
                // Find takes the same lock again, which the reentrant lock allows. Holding the
                // lock across the search and the write keeps other threads from changing the slot
                // between them.
                var found = string.IsNullOrEmpty(barcode) ? null : Find(p => p.Barcode == barcode);
                if (found == null)
                {
                    return null;
                }

                // The slot keeps its place while its info is replaced, even by an info with
                // another barcode.
                _plates[(found.DrawerId, found.SlotIndex)] = flashPlateInfo;
                return new FlashPlateInfoWithLocalization(found.DrawerId, found.SlotIndex, flashPlateInfo);
            }
        }

        private FlashPlateInfoWithLocalization Find(Func<FlashPlateInfo, bool> predicate)
        {
            // Slots with a null info are skipped, so the predicate never sees null.
            return GetAllPlateInfosWithLocalization().FirstOrDefault(p => p.FlashPlateInfo != null && predicate(p.FlashPlateInfo));
        }

        private void Send(string topic, FlashPlateInfoWithLocalization payload)
        {
            _sender.Send(new PayloadMessage<FlashPlateInfoWithLocalization>(topic, payload));
        }
    }
}
