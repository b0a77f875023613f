using Flash.Connectors.SuiteConnector.Abstractions.Dtos.Enums;

namespace Flash.Connectors.SuiteConnector.Abstractions.Dtos
{
    /// <summary>
    /// The body of a Suite error answer: {"message": ..., "code": ...}.
    /// </summary>
    public sealed class SuiteErrorBody
    {
        public string Message { get; set; }

        public SuiteErrorCode? Code { get; set; }
    }
}
