using System.Collections.Generic;
using Flash.DataModel.Microplate;

namespace Flash.Storages.MicroplateStore.Abstractions
{
    /// <summary>
    /// The microplate references the instrument knows; a plate's is the one whose barcode pattern its barcode matches.
    /// </summary>
    public interface IMicroplateReferenceRepository
    {
        IReadOnlyList<IMicroplateReference> GetAll();

        IMicroplateReference GetFirstOrNull(string barcode);

        bool HasMultiplePlateDefinition(string barcode);

        void ReplaceAll(IReadOnlyList<IMicroplateReference> microplateReferences);
    }
}
