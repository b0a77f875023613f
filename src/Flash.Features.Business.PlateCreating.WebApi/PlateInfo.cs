/*
 * Plain data holder pairing a plate barcode with an optional suite identifier.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flash.Features.Business.PlateCreating.WebApi
{
    [ExcludeFromCodeCoverage]
    public class PlateInfo
    {
        public string? Barcode { get; set; }

        public string? SuiteUuid { get; set; }
    }
}
