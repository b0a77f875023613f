/*
 * Checks a plain password against a stored hash, returning true on a match.
 */
namespace Flash.NorvoLio.Client.Services.Interfaces
{
    public interface IPasswordVerificationService
    {
        bool Verify(string password, string storedHash);
    }
}
