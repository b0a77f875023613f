/*
 * Picks the registered ICommonHeaders whose HeaderSetName equals the given name, using a
 * case-sensitive match. It returns null when none matches, and SingleOrDefault throws if two
 * implementations share the name.
 */
using System.Collections.Generic;
using System.Linq;
using Flash.Connectors.SuiteConnector.Core.Client.Headers;

namespace Flash.Connectors.SuiteConnector.Core.Client.Headers;

internal class CommonHeadersFactory : ICommonHeadersFactory
{
    private readonly IEnumerable<ICommonHeaders> _commonHeadersImplementations;

    public CommonHeadersFactory(IEnumerable<ICommonHeaders> commonHeadersImplementations)
    {
        _commonHeadersImplementations = commonHeadersImplementations;
    }

    public ICommonHeaders GetHeaderImplementation(string name)
    {
        return _commonHeadersImplementations.SingleOrDefault(commonHeaders => commonHeaders.HeaderSetName == name);
    }
}
