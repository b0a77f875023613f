/*
 * Plain model holding a single OnUserDemand flag, excluded from coverage.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flash.UIService.Models
{
    [ExcludeFromCodeCoverage]
    public class LogOutParameters
    {
        public bool OnUserDemand { get; set; }
    }
}
