namespace Flash.NorvoLio.Client.Services.Interfaces
{
    /// <summary>
    /// Registered by ConfigureNorvoLioServices; no code in the tree calls a member of it.
    /// </summary>
    public interface IUserService
    {
    }
}
