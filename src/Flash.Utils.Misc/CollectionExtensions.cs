using System.Collections.Generic;
using System.Linq;

namespace Flash.Utils.Misc.Extensions
{
    public static class CollectionExtensions
    {
        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            // A null source counts as empty; otherwise Any reads at most one element.
            return source is null || !source.Any();
        }
    }
}
