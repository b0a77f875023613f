/*
 * Plain model holding a user name and a password as settable strings.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flash.UIService.Models
{
    [ExcludeFromCodeCoverage]
    public class UserCredentials
    {
        public string Password { get; set; }

        public string UserName { get; set; }
    }
}
