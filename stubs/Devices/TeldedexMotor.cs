// Stand-in for the Teldedex motor driver, which drives a motor through the Teldedex controller boards
// (stubs/InstrumentInterface). There are no boards here: creating one reports the motor as absent.
// Compiled into Flash.csproj because it implements the program's IMotor.
using System;
using System.Collections.Generic;
using InstrumentInterface;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.Utility;

namespace Flash.Driver.Motor
{
    public class TeldedexMotor : IMotor
    {
        public TeldedexMotor(MotorSetting setting, InstrumentFunction instrumentFunction, ICSWLogger logger)
        {
            throw Absent(setting.Name);
        }

        public event MotionEventHandler HomeDone { add { } remove { } }
        public event MotionEventHandler HomeStarted { add { } remove { } }
        public event MotionEventHandler MotionStarted { add { } remove { } }
        public event MotionEventHandler MotionStopped { add { } remove { } }
        public event OneValueHandler<MotorErrorCode> MotorErrorOccurred { add { } remove { } }
        public event PositionChangedEventHandler PositionChanged { add { } remove { } }
        public event VoidEventHandler MotorStarted { add { } remove { } }

        public eDevice DeviceID => throw Absent();
        public bool Homed => throw Absent();
        public double MaxTravel { get => throw Absent(); set => throw Absent(); }
        public double MinTravel { get => throw Absent(); set => throw Absent(); }
        public double Position => throw Absent();
        public int ID => throw Absent();

        public void Initialize() => throw Absent();
        public void Shutdown() => throw Absent();
        public void ClearFaults() => throw Absent();
        public DiagnosticInfo GetDiagnosticInfo() => throw Absent();
        public int GetHardwareVersion() => throw Absent();
        public string GetSerialNumber() => throw Absent();
        public Version GetVersion() => throw Absent();
        public void Home() => throw Absent();
        public void Home(double velocity, double acceleration) => throw Absent();
        public bool IsFaulted() => throw Absent();
        public bool IsMoving() => throw Absent();
        public bool IsSafeToHome() => throw Absent();
        public void MoveAbsolute(IEnumerable<MotorTarget> targets, bool wait) => throw Absent();
        public void MoveAbsolute(double position, double velocity, double acceleration, bool wait) => throw Absent();
        public void MoveAbsolute(double position, double velocity, bool wait) => throw Absent();
        public void MoveAbsolute(double position, bool wait) => throw Absent();
        public void MoveRelative(double distance, double velocity, double acceleration, bool wait) => throw Absent();
        public void MoveRelative(double distance, double velocity, bool wait) => throw Absent();
        public void MoveRelative(double distance, bool wait) => throw Absent();
        public void MoveRotational(double position, double velocity, double acceleration, bool wait) => throw Absent();
        public void MoveUnconditional(double distance, double velocity, double acceleration, bool wait) => throw Absent();
        public void MoveToLimitSwitch(bool direction, double velocity, double acceleration, bool wait) => throw Absent();
        public void MoveToLimitSwitch(bool direction, bool invertVelocity, bool wait) => throw Absent();
        public void MoveToLimitSwitchValidated(double position, bool direction, double velocity, double acceleration,
            byte iterationToError, bool wait) => throw Absent();
        public void MoveToLimitSwitchValidated(double position, bool direction, byte iterationToError, bool wait) =>
            throw Absent();
        public void Restart() => throw Absent();
        public void Stop() => throw Absent();
        public void Wait() => throw Absent();
        public bool Wait(int timeOut) => throw Absent();

        private static Exception Absent(string name = null) =>
            new TeldedexDeviceUnableToSendException($"Teldedex motor {name}: the Teldedex controller boards are not present", -1);
    }
}
