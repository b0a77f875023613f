/*
 * Mutable value type locating a well by its row and column and by its section's row and column.
 * ToString prints them in that order, for example 2,3,0,1.
 */
namespace Flash.DataModel.Microplate;

public struct MicroplatePos
{
    public MicroplatePos(int wellRow, int wellCol, int sectionRow, int sectionCol)
    {
        this.WellRow = wellRow;
        this.WellCol = wellCol;
        this.SectionRow = sectionRow;
        this.SectionCol = sectionCol;
    }

    public int SectionCol { get; set; }

    public int SectionRow { get; set; }

    public int WellCol { get; set; }

    public int WellRow { get; set; }

    public override string ToString() => $"{this.WellRow},{this.WellCol},{this.SectionRow},{this.SectionCol}";
}
