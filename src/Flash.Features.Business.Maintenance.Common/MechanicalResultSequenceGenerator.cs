/*
 * Turns sequence templates and a taught coordinate set into concrete module sequences, and reads
 * or writes 3D positions on motor-move steps. GenerateSequences copies each template step through
 * UpdateSequenceValue, which offsets relative positions by the taught coordinate. It then files
 * the copy under a SequenceCacheKey built from the module, template and target names. Every axis
 * lookup goes through GetAxis, which depends on the last character of a motor name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Flash.Common.Coordinate;
using Flash.Configuration.Sequence;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Features.Business.Maintenance.Common
{
    public static class MechanicalResultSequenceGenerator
    {
        /// <summary>
        /// Templates whose composed key is not a SequenceCacheKey member are dropped without error.
        /// When two templates give the same key, the later one replaces the earlier.
        /// </summary>
        public static IDictionary<SequenceCacheKey, ModuleSequence> GenerateSequences(
            IList<SequenceTemplate> sequenceTemplates, string moduleName, string targetName, Coordinates teachingResult)
        {
            Dictionary<SequenceCacheKey, ModuleSequence> returnedSequences = new();
            foreach (var sequenceTemplate in sequenceTemplates)
            {
                // ToArray forces the lazy step copy here, so an unsupported step throws before the
                // key is even checked.
                ModuleSequence moduleSequence = new() { Sequences = UpdateSequenceValue(sequenceTemplate, teachingResult).ToArray() };
                // For example, module "Hand", template "Pick" and target "Drawer1" give
                // "HandSequencesPickDrawer1", which must match an enum member by exact case to be
                // kept.
                string targetKey = $"{moduleName}Sequences{sequenceTemplate.Name}{targetName}";

                if (Enum.TryParse(targetKey, out SequenceCacheKey cacheKey))
                {
                    if (!returnedSequences.ContainsKey(cacheKey))
                    {
                        returnedSequences.Add(cacheKey, moduleSequence);
                    }
                    else
                    {
                        returnedSequences[cacheKey] = moduleSequence;
                    }
                }
            }

            return returnedSequences;
        }

        public static Axis GetAxis(string motorName)
        {
            // The last character is taken as the axis name, so an empty motor name makes Substring
            // throw.
            var axisName =
                motorName.Substring(motorName.Length - 1); //will get X/Y/Z from alpha/beta/z/hand - since was limited to G only
            // Parsing ignores case, so "z" maps to Axis.Z. A final character that names no member
            // throws ArgumentException.
            return (Axis)Enum.Parse(typeof(Axis), axisName, true);
        }

        public static Position3D GetSequence3DPosition(ModuleSequence moduleSequence)
        {
            var newPosition = new Position3D();
            // Only motor moves count. A later move on the same axis overwrites an earlier one, and
            // unmoved axes keep the values of a new Position3D.
            foreach (var seq in moduleSequence.Sequences.OfType<SequenceMotorMove>())
            {
                var axis = GetAxis(seq.MotorName);
                switch(axis)
                {
                    case Axis.X:
                        newPosition.X = seq.Position;
                        break;
                    case Axis.Y:
                        newPosition.Y = seq.Position;
                        break;
                    case Axis.Z:
                        newPosition.Z = seq.Position;
                        break;
                }
            }

            return newPosition;
        }

        public static void SetSequence3DPosition(ModuleSequence moduleSequence, Coordinates teachingResults)
        {
            // The taught coordinate replaces each motor move's position in place, with no offset
            // added, so the caller's sequence objects are changed.
            foreach (var seq in moduleSequence.Sequences.OfType<SequenceMotorMove>())
            {
                var axis = GetAxis(seq.MotorName);
                seq.Position = teachingResults[axis];
            }
        }

        /// <summary>
        /// Yields fresh copies so the cached templates are never changed by the offset.
        /// </summary>
        private static IEnumerable<Sequence> UpdateSequenceValue(SequenceTemplate sequenceTemplate, Coordinates teachingResult)
        {
            foreach (var sequenceData in sequenceTemplate.Steps)
            {
                switch (sequenceData.Sequence)
                {
                    case SequenceMotorMove seq:
                    {
                        // The axis is resolved even for absolute steps, so an unparseable motor
                        // name throws regardless of the Absolute flag.
                        var axis = GetAxis(seq.MotorName);
                        SequenceMotorMove sequenceMotorMove = new SequenceMotorMove
                        {
                            Name = seq.Name,
                            Position = sequenceData.Absolute
                                ? seq.Position
                                : seq.Position + teachingResult[axis],
                            Acceleration = seq.Acceleration,
                            ArmName = seq.ArmName,
                            MotorName = seq.MotorName,
                            Velocity = seq.Velocity,
                            WaitUntilDone = seq.WaitUntilDone,
                        };

                        yield return sequenceMotorMove;
                        break;
                    }
                    // Two-state moves have no motor axis, so they are copied unchanged.
                    case SequenceTwoStateMove twoStateMove:
                    {
                        SequenceTwoStateMove newTwoStateMove = new SequenceTwoStateMove
                        {
                            Name = twoStateMove.Name,
                            Position = twoStateMove.Position,
                            Acceleration = twoStateMove.Acceleration,
                            ArmName = twoStateMove.ArmName,
                            Velocity = twoStateMove.Velocity,
                            WaitUntilDone = twoStateMove.WaitUntilDone,
                        };

                        yield return newTwoStateMove;
                        break;
                    }
                    case SequenceMovePlateConditional movePlateConditional:
                    {
                        var axis = GetAxis(movePlateConditional.MotorName);
                        SequenceMovePlateConditional newMovePlateConditional = new SequenceMovePlateConditional
                        {
                            Name = movePlateConditional.Name,
                            ArmName = movePlateConditional.ArmName,
                            MotorName = movePlateConditional.MotorName,
                            PositionWithPlate = sequenceData.Absolute
                                ? movePlateConditional.PositionWithPlate
                                : movePlateConditional.PositionWithPlate + teachingResult[axis],
                            PositionWithoutPlate = movePlateConditional.PositionWithoutPlate,
                            Velocity = movePlateConditional.Velocity,
                            Acceleration = movePlateConditional.Acceleration,
                            WaitUntilDone = movePlateConditional.WaitUntilDone,
                        };

                        yield return newMovePlateConditional;
                        break;
                    }
                    case SequenceWait wait:
                    {
                        SequenceWait newSequenceWait = new SequenceWait
                        {
                            Name = wait.Name,
                            Period = wait.Period
                        };

                        yield return newSequenceWait;
                        break;
                    }
                    default:
                        // Any other step type stops the copy, and because the caller calls
                        // ToArray, generation fails for the whole call.
                        throw new NotSupportedException($"Unsupported sequence {sequenceData.Sequence}.");
                }
            }
        }
    }
}
