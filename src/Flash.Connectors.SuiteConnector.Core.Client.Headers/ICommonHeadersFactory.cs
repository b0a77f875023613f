/*
 * Declares a lookup that returns an ICommonHeaders implementation for a given name string.
 */
namespace Flash.Connectors.SuiteConnector.Core.Client.Headers
{
    internal interface ICommonHeadersFactory
    {
        ICommonHeaders GetHeaderImplementation(string name);
    }
}
