/*
 * Holds in memory the list of microplate references and finds those whose barcode pattern, read as
 * a regular expression, matches a barcode. ReplaceAll swaps in a whole new list, and the lookups
 * read whichever list is current.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Flash.DataModel.Microplate;
using Flash.Storages.MicroplateStore.Abstractions;

namespace Flash.Storages.MicroplateStore.Core
{
    public sealed class MicroplateReferenceRepository : IMicroplateReferenceRepository
    {
        private IReadOnlyList<IMicroplateReference> _microplateReferences = new List<IMicroplateReference>();

        public IReadOnlyList<IMicroplateReference> GetAll()
        {
            return _microplateReferences;
        }

        public IMicroplateReference GetFirstOrNull(string barcode)
        {
            return Matching(barcode).FirstOrDefault();
        }

        public bool HasMultiplePlateDefinition(string barcode)
        {
            // Skip(1).Any() stops at the second match, so it is true only when two or more
            // references match.
            return Matching(barcode).Skip(1).Any();
        }

        public void ReplaceAll(IReadOnlyList<IMicroplateReference> microplateReferences)
        {
            // Nulls are dropped and the list is copied, so later changes to the caller's list do
            // not reach the lookups.
            _microplateReferences = microplateReferences.Where(reference => reference is not null).ToList();
        }

        private IEnumerable<IMicroplateReference> Matching(string barcode)
        {
            // An empty barcode matches nothing, and references without a pattern are skipped.
            // IsMatch finds the pattern anywhere in the barcode unless the pattern is anchored, so
            // pattern AB\d matches XAB1.
            return string.IsNullOrEmpty(barcode)
                ? Enumerable.Empty<IMicroplateReference>()
                : _microplateReferences.Where(reference => !string.IsNullOrEmpty(reference.BarcodePattern)
                                                           && Regex.IsMatch(barcode, reference.BarcodePattern));
        }
    }
}
