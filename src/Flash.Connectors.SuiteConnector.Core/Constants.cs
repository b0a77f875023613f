/*
 * Holds string constants for three request header names and for two client names, one for the
 * suite and one for a test suite.
 */
namespace Flash.Connectors.SuiteConnector.Core
{
    internal static class Constants
    {
        public const string ACCEPT_VERSION_HEADER = "Accept-version";
        public const string USER_NAME_HEADER = "userName";
        public const string INSTRUMENT_ID_HEADER = "instrumentid";
        public const string SUITE_CLIENT = "suite";
        public const string TEST_SUITE_CLIENT = "testSuite";
    }
}
