/*
 * A database row holding one login's current refresh token and its expiry.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Models;

[ExcludeFromCodeCoverage]
public class FlashUserToken
{
    public string Login { get; set; }
    public string RefreshToken { get; set; }
    public DateTimeOffset? TokenExpiration { get; set; }
}
