/*
 * Forwards each gripper axis calibration progress report, unchanged, to SignalR clients as a named
 * payload message.
 */
using Flash.DataModel.EventArguments;
using Flash.Features.Business.InternalReporting.Abstractions;
using Flash.Infrastructure.SignalRMessaging.Abstractions;
using Flash.Infrastructure.SignalRMessaging.Abstractions.Models;

namespace Flash.Features.Business.InternalReporting.Core;

public class GripperCalibrationProgressNotifier : IGripperCalibrationProgressNotifier
{
    private readonly ISignalRMessageSender _signalRMessageSender;

    public GripperCalibrationProgressNotifier(ISignalRMessageSender signalRMessageSender)
    {
        _signalRMessageSender = signalRMessageSender;
    }

    public void NotifyGripperCalibrationAxis(GripperAxisCalibrationArgs args)
    {
        // The message name is a fixed string, and clients receive these arguments only under
        // exactly this name.
        _signalRMessageSender.Send(new PayloadMessage<GripperAxisCalibrationArgs>("HandCalibrationOnAxisStartEnd", args));
    }
}
