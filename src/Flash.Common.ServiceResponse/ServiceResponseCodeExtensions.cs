/*
 * Sorts response codes into two failure families. Each family is a pattern match over a fixed set
 * of codes, and any code not listed belongs to neither.
 */
namespace Flash.Common.ServiceResponse
{
    /// <summary>
    /// The two sets share no code. So ModuleError, MoveHandFault or GripperError is never a plate
    /// detection issue, and no sensor code is a hand moving issue. The plate family covers both
    /// spellings of the thermocycler codes, TCPlateNotDetectedError and TcPlateNotDetected. It also
    /// holds the "not detected" and "still detected" pair for the hand, drawer homing,
    /// primer/roller and presence sensors.
    /// </summary>
    public static class ServiceResponseCodeExtensions
    {
        /// <summary>
        /// The hand failed while moving a plate (its moves end in <see cref="ServiceResponseCode.ModuleError"/>).
        /// </summary>
        public static bool IsHandMovingIssue(this ServiceResponseCode code) =>
            code is ServiceResponseCode.ModuleError
                or ServiceResponseCode.GenericHandModuleError
                or ServiceResponseCode.MoveHandFault
                or ServiceResponseCode.GripperError;

        /// <summary>
        /// A plate sensor found a plate where none should be, or none where one should be.
        /// </summary>
        public static bool IsPlateDetectionIssue(this ServiceResponseCode code) =>
            code is ServiceResponseCode.HandPlateNotDetectedNormal
                or ServiceResponseCode.HandPlateStillDetectedNormal
                or ServiceResponseCode.PlatePresenceSensorDetectPlatePositionFoundMustBeDetected
                or ServiceResponseCode.PlatePresenceSensorDetectPlatePositionFoundMustNotBeDetected
                or ServiceResponseCode.DrawerHomingNotDetectedError
                or ServiceResponseCode.DrawerHomingStillDetectedError
                or ServiceResponseCode.TCPlateNotDetectedError
                or ServiceResponseCode.TCPlateStillDetectedError
                or ServiceResponseCode.TcPlateNotDetected
                or ServiceResponseCode.TcPlateStillDetected
                or ServiceResponseCode.PlateNotDetectedByPrimerRollerSensor
                or ServiceResponseCode.PlateStillDetectedByPrimerRollerSensor
                or ServiceResponseCode.PrimerRollerPlateNotDetected
                or ServiceResponseCode.PrimerRollerPlateStillDetected
                or ServiceResponseCode.AnswersIsAlreadyDetected
                or ServiceResponseCode.NoAnswerOnPlate;
    }
}
