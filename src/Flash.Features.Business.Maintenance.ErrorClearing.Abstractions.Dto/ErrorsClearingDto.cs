namespace Flash.Features.Business.Maintenance.ErrorClearing.Abstractions.Dto
{
    /// <summary>
    /// The result of an error clearing: the module errors cleared and not cleared, and whether the plates were
    /// returned to their slots and their barcodes scanned (null when not tried).
    /// </summary>
    public sealed record ErrorsClearingDto(
        IList<ModuleError> ModulesWithClearedErrors,
        IList<ModuleError> ModulesWithUnclearedErrors,
        bool? EscapingPlatesSuccessful,
        bool? ScanningBarcodesSuccessful,
        bool ClearingSuccessful);

    public sealed record ModuleError(string ModuleName, int ErrorCode);
}
