/*
 * Declares the store's read side: branch lookups by normalized name or id, awaited and blocking,
 * plus per-user and per-permission queries.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvviRel.BranchAuthority.Abstractions;
/// <summary>
/// Reads branches, each user's branches and roles, and the users who hold a permission in a branch.
/// </summary>
public interface IBranchAuthorityStore
{
    Task<BranchAuthorityConfiguration> FindAsync(string normalizedName);
    /// <summary>
    /// For Guid.Empty the store tests get null unless the signed-in user is admin, who gets a
    /// built-in branch.
    /// </summary>
    Task<BranchAuthorityConfiguration> FindAsync(Guid id);
    Task<IReadOnlyList<BranchAuthorityConfiguration>> GetListAsync(bool includeDetails = false);
    BranchAuthorityConfiguration Find(string normalizedName);
    BranchAuthorityConfiguration Find(Guid id);
    Task<BranchAuthorityConfiguration?> FindDefaultUserBranchAsync(Guid userId);
    /// <summary>
    /// Values are branch names; the store tests show inactive branches are left out, and an unknown
    /// user gets an empty dictionary.
    /// </summary>
    Task<Dictionary<Guid, string>> GetUserAuthorityBranchConfigurationsAsync(Guid userId);
    Task<string[]?> GetUserBranchRolesAsync(Guid userId, Guid branchId);
    Task<List<AuthorityBranchPermissionUserDto>> GetPermissionUsersAsync(Guid branchId, string permissionName, string? filter, int maxResultCount);
    Task<List<Guid>> FilterPermissionUsersAsync(Guid branchId, string permissionName, Guid[] userIds);
}
