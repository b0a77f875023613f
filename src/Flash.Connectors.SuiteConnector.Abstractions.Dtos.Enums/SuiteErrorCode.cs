namespace Flash.Connectors.SuiteConnector.Abstractions.Dtos.Enums
{
    /// <summary>
    /// Error codes the Suite puts in an error body; sent as text.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum SuiteErrorCode
    {
        RegistrationMissingBadge
    }
}
