/*
 * Lists the instrument types and plex counts. TWO_PLEX and FIVE_PLEX are aliases of two and five.
 */
namespace Flash.Common.Instrument
{
    public enum InstrumentType
    {
        S31,
        AFCAIO,
        FlashDuo,
        Metagen,
        MicroPlateHandler,
        Prime,
        TC384,
        TCLA
    }

    public enum PlexType
    {
        two,
        five,
        TWO_PLEX = two,
        FIVE_PLEX = five
    }
}
