/*
 * A per-login attempt counter with an optional lock end time, stored as a database row.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Models;

[ExcludeFromCodeCoverage]
public class FlashUserLoginAttempts
{
    public string Login { get; set; }
    public int Attempts { get; set; }
    public DateTimeOffset? LockUntil { get; set; }
}
