/*
 * Contract with one parameterless call, PrepareForNextRetrieve, which returns nothing.
 */
namespace Flash.Module.Common.States
{
    public interface IPlateRetriever
    {
        void PrepareForNextRetrieve();
    }
}
