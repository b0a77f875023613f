/*
 * Accepts batches of plate tasks, aborts plates by barcode, maps a drawer slot to a plate barcode,
 * and marks or restores excluded modules for a task. Besides the task-state notification it
 * inherits, it raises events when task states change, when subsequent error handling is needed,
 * starts or finishes, when a plate must be postponed, and when postponed plates need checking.
 */
using Flash.DataModel.EventArguments;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using System;
using System.Collections.Generic;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator
{
    public interface INormalOperator : ICommandNotifier
    {
        public event EventHandler<TaskStateChangedEventArgs> TaskStateChanged;
        public event EventHandler<SubsequentErrorEventArgs> SubsequentTaskHandlingNeeded;
        public event EventHandler<SubsequentErrorEventArgs> SubsequentEventHandlingStarted;
        public event EventHandler<SubsequentErrorEventArgs> SubsequentEventHandlingFinished;
        public event EventHandler<SubsequentErrorEventArgs> PostponePlateNeeded;
        public event EventHandler PostponedPlatesCheckNeeded;

        EjectRetractResponseWithSlot InvalidPlatePosition { get; }

        void AppendTasks(IEnumerable<TaskWithPlateBase> task);

        void AbortPlateAsync(string barcode);

        string GetPlateBarcode(int drawerID, int drawerSlot);

        void SetErrorOnExcludedModule(TaskWithPlateBase task);
        void RestoreExcludedModule(TaskWithPlateBase task);
    }
}
