using Flash.NorvoLio.Client.Services.Interfaces;

namespace Flash.NorvoLio.Client.Services
{
    /// <summary>
    /// Registered by ConfigureNorvoLioServices; no code in the tree calls a member of it.
    /// </summary>
    public class UserService : IUserService
    {
    }
}
