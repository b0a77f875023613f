namespace Flash.Common.ServiceResponse
{
    /// <summary>
    /// The primer/roller's response code helpers; the roller exchange imports it statically and uses none of them.
    /// </summary>
    public static class ServiceResponseCodePrimerModuleExtension
    {
    }
}
