namespace Flash.Connectors.SuiteConnector.Abstractions
{
    /// <summary>
    /// Why the Suite client itself failed (no answer of the server involved).
    /// </summary>
    public enum ErrorCodes
    {
        IncorrectHttpMethodOrUri
    }
}
