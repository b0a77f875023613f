/*
 * Row and column definitions of a plate; IMicroplateReference builds on them.
 */
namespace Flash.DataModel.Microplate
{
    public interface IPlatePrime
    {
        RowColDefintion RowDefinition { get; set; }

        RowColDefintion ColDefinition { get; set; }
    }
}
