using System.Collections.Generic;

namespace Flash.DataModel.Norvolio.Dtos
{
    /// <summary>
    /// A user as NorvoLio takes it over: its password hash ("salt:hash", PasswordVerificationService) and its
    /// role names, which are NorvoLioPermission names.
    /// </summary>
    public class MigrationUser
    {
        public string Id { get; set; }

        public string UserName { get; set; }

        public string PasswordHash { get; set; }

        public List<string> RoleNames { get; set; } = new List<string>();
    }
}
