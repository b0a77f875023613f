/*
 * ROW or COLUMN for a microplate's ImagingDirection, with explicit values 0 and 1.
 */
namespace Flash.DataModel.Microplate
{
    public enum ImagingDirection
    {
        ROW = 0,

        COLUMN = 1,
    }
}
