using System.Diagnostics.CodeAnalysis;

namespace Flash.Features.Business.PlateCreating.Abstractions
{
    /// <summary>
    /// Class is used to hold info, either UUID or Barcode.
    /// Needed due to ApiController Lock/Unlock calls can hold these params as Body or as Query.
    /// By default, bodyParams do not accept two or more values (i.e. "prams"), and
    /// queryProp allows only a single primitive type to be accepted,
    /// unless the class expects objects of certain types which can be crated from a single property (like Enum).
    /// </summary>
    // The logic inside the class is too simple to test separately,
    // since these are just properties w/o any constraints.
    [ExcludeFromCodeCoverage]
    public class PlateInfoRequest
    {
        /// <summary>
        /// Both values start as null, and nothing here stops both or neither being set. The
        /// consumer decides which one to use.
        /// </summary>
        public string Barcode { get; set; }
        public string PlateUuid { get; set; }
    }
}
