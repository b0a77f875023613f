/*
 * Checks passwords against stored PBKDF2 hashes of the form base64(salt):base64(derived bytes).
 * Verify derives 20 bytes from the password using PBKDF2-SHA256 with 100001 iterations and the
 * stored salt, then compares them with the stored bytes. HashPassword produces that same format
 * using a random salt.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Flash.NorvoLio.Client.Services.Interfaces;

namespace Flash.NorvoLio.Client.Services;

public class PasswordVerificationService : IPasswordVerificationService
{
    private string HashPassword(string password)
    {
        // A new HMACSHA256 generates a random key, used here only as the salt.
        using var hmac = new HMACSHA256();
        var key = hmac.Key;
        var hashedPassword = new Rfc2898DeriveBytes(password, key, 100001, HashAlgorithmName.SHA256).GetBytes(20);

        return Convert.ToBase64String(key) + ":" + Convert.ToBase64String(hashedPassword);
    }

    public bool Verify(string password, string storedHash)
    {
        // Null values, values without a colon and values starting or ending with one are rejected
        // before any base64 decoding.
        if (storedHash == null)
            return false;

        if (!storedHash.Contains(':'))
            return false;

        if (storedHash.StartsWith(':') || storedHash.EndsWith(':'))
            return false;

        var parts = storedHash.Split(':');
        var key = Convert.FromBase64String(parts[0]);
        var hashedPassword = Convert.FromBase64String(parts[1]);

        var newHash = new Rfc2898DeriveBytes(password, key, 100001, HashAlgorithmName.SHA256).GetBytes(20);
        return hashedPassword.SequenceEqual(newHash);
    }
}
