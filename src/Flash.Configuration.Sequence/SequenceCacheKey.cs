/*
 * Names the sequence files as enum members, grouped by module: the hand's, then the
 * thermocycler's, the primer roller's and the barcode scanner's. The members have no explicit
 * values, so each member's number follows declaration order, and adding a member in the middle
 * renumbers every member after it.
 */
namespace Flash.Configuration.Sequence
{
    /// <summary>
    /// The sequence files, "{ModuleType}Sequences{sequence}" (Config/Sequences/{key}.json).
    /// </summary>
    public enum SequenceCacheKey
    {
        /// <summary>
        /// The key is the file name without its extension, so this one is read from
        /// Config/Sequences/HandSequencesHome.json.
        /// </summary>
        HandSequencesHome,
        HandSequencesEscape,
        /// <summary>
        /// Scan, store and retrieve each have one key per slot of two drawers with four slots,
        /// which gives eight keys apiece.
        /// </summary>
        HandSequencesScanDrawer1Slot1,
        HandSequencesScanDrawer1Slot2,
        HandSequencesScanDrawer1Slot3,
        HandSequencesScanDrawer1Slot4,
        HandSequencesScanDrawer2Slot1,
        HandSequencesScanDrawer2Slot2,
        HandSequencesScanDrawer2Slot3,
        HandSequencesScanDrawer2Slot4,
        HandSequencesStoreToDrawer1Slot1,
        HandSequencesStoreToDrawer1Slot2,
        HandSequencesStoreToDrawer1Slot3,
        HandSequencesStoreToDrawer1Slot4,
        HandSequencesStoreToDrawer2Slot1,
        HandSequencesStoreToDrawer2Slot2,
        HandSequencesStoreToDrawer2Slot3,
        HandSequencesStoreToDrawer2Slot4,
        HandSequencesRetrieveFromDrawer1Slot1,
        HandSequencesRetrieveFromDrawer1Slot2,
        HandSequencesRetrieveFromDrawer1Slot3,
        HandSequencesRetrieveFromDrawer1Slot4,
        HandSequencesRetrieveFromDrawer2Slot1,
        HandSequencesRetrieveFromDrawer2Slot2,
        HandSequencesRetrieveFromDrawer2Slot3,
        HandSequencesRetrieveFromDrawer2Slot4,
        /// <summary>
        /// Transfers to and from the other modules, with a separate key for each cycler.
        /// </summary>
        HandSequencesStoreToImager,
        HandSequencesStoreToPrimerRoller,
        HandSequencesStoreToCycler1,
        HandSequencesStoreToCycler2,
        HandSequencesRetrieveFromImager,
        HandSequencesRetrieveFromPrimerRoller,
        HandSequencesRetrieveFromCycler1,
        HandSequencesRetrieveFromCycler2,
        HandSequencesSecureForTransport,

        /// <summary>
        /// Unlike the hand's cycler keys, the thermocycler keys carry no cycler number.
        /// </summary>
        ThermocyclerSequencesClamp,
        ThermocyclerSequencesClampCartridge,
        ThermocyclerSequencesUnClamp,
        ThermocyclerSequencesHome,
        ThermocyclerSequencesMoveToAvoidPlateCollision,
        ThermocyclerSequencesCoolingDown,
        ThermocyclerSequencesShortUnClamp,

        PrimerRollerSequencesHome,
        PrimerRollerSequencesClamp,
        PrimerRollerSequencesUnClamp,
        PrimerRollerSequencesServiceUnClamp,
        PrimerRollerSequencesPrepareToRoll,
        PrimerRollerSequencesRoll,
        PrimerRollerSequencesAbort,

        BarcodeScannerSequencesScan
    }
}
