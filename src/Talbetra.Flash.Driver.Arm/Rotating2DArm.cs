/*
 * Moves the two motors of a two-axis arm rotationally, sending the X key to the LED filter
 * position and the Y key to the camera filter position. It returns a UTC time per axis. It follows
 * the arm's start, wait and failure pattern. On failure it also waits for the stopped axes before
 * rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talbetra.Flash.Common.Logger;

namespace Talbetra.Flash.Driver.Arm;

public class Rotating2DArm : Axis2DArm
{
    public Rotating2DArm(ArmSetting setting, ICSWLogger logger) : base(setting, logger)
    {
    }

    public virtual Dictionary<ArmAxes, DateTime> MoveRotational(double ledFilterPosition, double cameraFilterPosition,
        double velocity = double.NaN, double acceleration = double.NaN, bool sequentialAxesMove = false)
    {
        var filterSetTimes = new Dictionary<ArmAxes, DateTime>();

        var commandAxisPosition = new Dictionary<ArmAxes, double>
        {
            {ArmAxes.X, ledFilterPosition},
            {ArmAxes.Y, cameraFilterPosition},
        };

        InvokeMoveStarted();

        IList<ArmAxes> movedAxes = new List<ArmAxes>();
        try
        {
            foreach (var item in commandAxisPosition)
            {
                var position = item.Value;
                var axis = item.Key;
                var motor = Motors[axis];
                
                motor.MoveRotational(position, velocity, acceleration, false);
                movedAxes.Add(axis);
                
                if (sequentialAxesMove)
                {
                    Wait(axis);
                }
                
                // When sequentialAxesMove is false, the time is taken right after the command,
                // before WaitAll, so it marks the start of that axis's move. When it is true, the
                // time is taken after that axis finishes.
                filterSetTimes.Add(item.Key, DateTime.UtcNow);
            }

            if (!sequentialAxesMove)
            {
                WaitAll();
            }
        }
        catch (Exception e)
        {
            _logger.LogException(e.Message, e);
            
            // A timeout, or a failure before any axis started, is rethrown without stopping
            // anything.
            if (e is TimeoutException || movedAxes.Count == 0)
            {
                throw;
            }

            StopMove(movedAxes.ToArray());
            Wait(movedAxes.ToArray());

            throw;
        }
        
        InvokeMoveStopped();

        return filterSetTimes;
    }
}
