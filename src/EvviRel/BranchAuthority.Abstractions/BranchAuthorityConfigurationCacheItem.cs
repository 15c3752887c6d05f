/*
 * Wraps one cached branch lookup and builds the string keys that such entries and per-user entries
 * are stored under.
 */
using System;

namespace EvviRel.BranchAuthority.Abstractions;
/// <summary>
/// A cached branch lookup. A null Value records that no branch was found.
/// </summary>
public class BranchAuthorityConfigurationCacheItem
{
    public BranchAuthorityConfiguration? Value { get; }

    public BranchAuthorityConfigurationCacheItem(BranchAuthorityConfiguration? value)
    {
        Value = value;
    }

    /// <summary>
    /// A missing part prints as empty text, so (null, "NORTH") gives "id:,name:NORTH" and lookups
    /// by id and by name land in separate entries.
    /// </summary>
    public static string CalculateCacheKey(Guid? id, string? normalizedName)
    {
        return $"id:{id},name:{normalizedName}";
    }

    public static string CalculateDefaultUserBranchCacheKey(Guid userId)
    {
        return $"default-user-branch:{userId}";
    }

    public static string CalculateLastKnownGoodDefaultUserBranchCacheKey(Guid userId)
    {
        return $"last-known-good-default-user-branch:{userId}";
    }
}
