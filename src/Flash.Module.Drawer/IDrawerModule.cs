using Flash.DataModel.Modules;
using Flash.Driver.TwoStateArm;
using Flash.Module.Common;
using Flash.Module.Drawer.Interfaces;
using Flash.Common.ServiceResponse;
using System;
using System.Collections.Generic;

namespace Flash.Module.Drawer
{
    /// <summary>
    /// Full drawer contract: slot state, homing, self test, plate access, the arm and external
    /// booking.
    /// </summary>
    public interface IDrawerModule : IDrawerState, IModule<DrawerModuleState>, IModuleWithHome, ISelfTestModule, IDrawerModuleWithPlate
    {
        event EventHandler<DrawerButtonPressedEventArgs> DrawerButtonPressed;

        event EventHandler<DrawerPushedEventArgs> DrawerPushed;

        event EventHandler<DrawerSlotStatusChanged> DrawerSlotStatusChanged;

        Axis1DTwoStateArm DrawerArm { get; }

        /// <summary>
        /// Each slot has a SlotIndex that its sensors and LED must match.
        /// </summary>
        List<IDrawerSlot> Slots { get; }

        ServiceResponseCode GenericErrorCode { get; }

        bool IsExternallyBooked { get; }

        bool? HasBeenNotifiedAfterBookRelease { get; }

        /// <summary>
        /// Mechanically push out the drawer.
        ///
        /// Non-blocking, if no error occurred while issuing request the error code is set to <see cref="ServiceResponseCode.Ok"/>.
        /// </summary>
        void Eject();

        /// <summary>
        /// Initialize the state of each slots.
        /// </summary>
        void Initialize();

        bool? IsTopSealExist(int slotIndex, out ServiceResponseCode errorCode);
        void PerformPlateRecognitionInSlots(bool skipScanOnError = false);

        void SetPlateRecognitionInSlots(IReadOnlyCollection<bool?> platePresence);

        /// <summary>
        /// context says whether the scan precedes or follows a sequence. Per slot, the first read
        /// after a clear becomes the base that later reads are compared to.
        /// </summary>
        void ReadCurrentToFSensorsValues(DrawerSensorContext context, bool clear = false, bool skipScanOnError = false);

        /// <summary>
        /// Mechanically push in the drawer.
        ///
        /// Non-blocking, if no error occurred while issuing request the error code is set to <see cref="ServiceResponseCode.Ok"/>.
        /// </summary>
        void Retract();

        /// <summary>
        /// Deinit the module.
        /// </summary>
        void Shutdown();

        void UpdateDrawerPlatesStatusFile();

        bool BookExternally();

        void ReleaseExternalBooking();

        void SetAsNotifiedAfterBookRelease();

        void ClearErrorsForAllSlots();

        bool IsPlateInSlot(int slot);

        bool IsDrawerForcedOut();

        /// <summary>
        /// Request force plate recognition
        /// </summary>
        bool ForcePlateSlotRecognitionWithBarcodeScanner(int slotIndex, string reason);
    }
}
