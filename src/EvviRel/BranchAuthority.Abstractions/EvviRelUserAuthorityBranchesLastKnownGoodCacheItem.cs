namespace EvviRel.BranchAuthority.Abstractions;
/// <summary>
/// The last known good copy of a user's branch membership, keyed as EvviRelUserAuthorityBranchesCacheItem.
/// </summary>
public class EvviRelUserAuthorityBranchesLastKnownGoodCacheItem
{
}
