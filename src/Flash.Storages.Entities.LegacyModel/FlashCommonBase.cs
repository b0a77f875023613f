/*
 * Holds the integer id that each TryParse copies from its source task right after construction.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.LegacyModel;

[ExcludeFromCodeCoverage]
public abstract class FlashCommonBase
{
    public int GetId()
    {
        return _id;
    }

    public void SetId(int id)
    {
        _id = id;
    }

    private int _id;
}
