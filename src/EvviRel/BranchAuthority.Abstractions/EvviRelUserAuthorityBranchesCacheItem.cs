using System;

namespace EvviRel.BranchAuthority.Abstractions;
/// <summary>
/// A user's cached branch membership. Its key is shared by the last-known-good entry.
/// </summary>
public class EvviRelUserAuthorityBranchesCacheItem
{
    public static string CalculateCacheKey(Guid userId, Guid? tenantId)
    {
        return $"user:{userId},tenant:{tenantId}";
    }
}
