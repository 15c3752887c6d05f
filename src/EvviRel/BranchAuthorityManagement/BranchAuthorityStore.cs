/*
 * Looks up branch authority configurations by id or normalized name through a distributed cache,
 * and loads from the branch repository under a distributed lock when an entry is missing. It also
 * answers per-user questions about assigned branches, the default branch and branch roles, and
 * finds the active users who hold a permission. Both FindAsync overloads and
 * FindDefaultUserBranchAsync go through GetCacheItemAsync, which builds its key with
 * CalculateCacheKey and writes results through SetCacheAsync. The synchronous Find overloads block
 * on the async ones. GetPermissionUsersAsync and FilterPermissionUsersAsync both start from the
 * user query built by GetPermissionUsersQueryAsync and narrow it further.
 */
using EvviRel.BranchAuthority.Abstractions;
using EvviRel.BranchAuthorityManagement.BranchAuthority;
using Microsoft.Extensions.Caching.Distributed;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.Linq;
using Volo.Abp.PermissionManagement;
using Volo.Abp.Threading;
using Volo.Abp.Users;

namespace EvviRel.BranchAuthorityManagement
{
    /// <summary>
    /// In ABP this registers the class in place of any other registration of the service interfaces
    /// it exposes.
    /// </summary>
    [Dependency(ReplaceServices = true)]
    public class BranchAuthorityStore : IBranchAuthorityStore, ITransientDependency
    {
        protected IDistributedCache<BranchAuthorityConfigurationCacheItem> Cache { get; }
        protected readonly ICurrentAuthorityBranch CurrentAuthorityBranch;
        protected readonly IRepository<AuthorityBranch, Guid> AuthorityBranchRepository;
        protected readonly IRepository<UserBranchAuthorities, Guid> UserBranchAuthoritiesRepository;
        protected ICurrentUser CurrentUser { get; }
        /// <summary>
        /// Caps both lists: the page size in GetPermissionUsersAsync and the number of ids that
        /// FilterPermissionUsersAsync checks.
        /// </summary>
        private const int MaxPermissionUsers = 100;
        private readonly IAbpDistributedLock _distributedLock;
        private readonly IRepository<PermissionGrant, Guid> _permissionGrantRepository;
        private readonly IRepository<IdentityRole, Guid> _roleRepository;
        private readonly IRepository<IdentityUser, Guid> _userRepository;
        /// <summary>
        /// Runs the LINQ queries built below asynchronously against the repositories' IQueryable
        /// sources.
        /// </summary>
        private readonly IAsyncQueryableExecuter _asyncExecuter;

        public BranchAuthorityStore(
            IDistributedCache<BranchAuthorityConfigurationCacheItem> cache,
            ICurrentAuthorityBranch currentAuthorityBranch,
            IRepository<AuthorityBranch, Guid> authorityBranchRepository,
            IRepository<UserBranchAuthorities, Guid> userBranchAuthoritiesRepository,
            ICurrentUser currentUser,
            IAbpDistributedLock distributedLock,
            IRepository<PermissionGrant, Guid> permissionGrantRepository,
            IRepository<IdentityRole, Guid> roleRepository,
            IRepository<IdentityUser, Guid> userRepository,
            IAsyncQueryableExecuter asyncExecuter)
        {
            Cache = cache;
            CurrentAuthorityBranch = currentAuthorityBranch;
            AuthorityBranchRepository = authorityBranchRepository;
            UserBranchAuthoritiesRepository = userBranchAuthoritiesRepository;
            CurrentUser = currentUser;
            _distributedLock = distributedLock;
            _permissionGrantRepository = permissionGrantRepository;
            _roleRepository = roleRepository;
            _userRepository = userRepository;
            _asyncExecuter = asyncExecuter;
        }

        public async Task<BranchAuthorityConfiguration> FindAsync(string normalizedName)
        {
            // The name is upper-cased before the lookup, so "abc" and "ABC" share one cache key
            // and one repository query. A null name throws here.
            return (await GetCacheItemAsync(null, normalizedName.ToUpperInvariant())).Value;
        }

        public async Task<BranchAuthorityConfiguration> FindAsync(Guid id)
        {
            // Value is null when no branch with this id exists.
            return (await GetCacheItemAsync(id, null)).Value;
        }

        public async Task<IReadOnlyList<BranchAuthorityConfiguration>> GetListAsync(bool includeDetails = false)
        {
            // Reads the repository directly, without the cache, and includes inactive branches.
            return (await AuthorityBranchRepository.GetListAsync(includeDetails)).Select(x => new BranchAuthorityConfiguration
            {
                Id = x.Id,
                NormalizedName = x.NormalizedName,
                Name = x.Name,
                IsActive = x.IsActive
            }).ToList().AsReadOnly();
        }

        public BranchAuthorityConfiguration Find(string normalizedName)
        {
            // AsyncHelper.RunSync blocks the calling thread until the async lookup completes.
            return AsyncHelper.RunSync(() => FindAsync(normalizedName));
        }

        public BranchAuthorityConfiguration Find(Guid id)
        {
            return AsyncHelper.RunSync(() => FindAsync(id));
        }

        public async Task<BranchAuthorityConfiguration?> FindDefaultUserBranchAsync(Guid userId)
        {
            // The result is null when the user has no assignment record or no configuration marked
            // default. If several are marked default, the first one wins.
            var defaultUserData = (await UserBranchAuthoritiesRepository.FindAsync(t => t.UserId == userId))
                ?.UserAuthorityBranchConfigurations.FirstOrDefault(x => x.IsDefault);
            if (defaultUserData == null) return null;
            // Resolves through the cache. IsActive is not checked, so an inactive default branch
            // is still returned.
            return (await GetCacheItemAsync(defaultUserData.AuthorityBranchId, null))?.Value;
        }

        /// <summary>
        /// Returns branch id -> branch name for the active branches assigned to the given user.
        /// </summary>
        public async Task<Dictionary<Guid, string>> GetUserAuthorityBranchConfigurationsAsync(Guid userId)
        {
            var userAuthorityBranchIds = (await UserBranchAuthoritiesRepository.FindAsync(t => t.UserId == userId))
                ?.UserAuthorityBranchConfigurations.Select(b => b.AuthorityBranchId).ToList();
            // A user with no record, or a record with no branches, gets an empty dictionary
            // without a branch query.
            if (userAuthorityBranchIds == null || userAuthorityBranchIds.Count == 0)
                return new Dictionary<Guid, string>();

            // Load active branches
            return (await AuthorityBranchRepository.GetListAsync(x => userAuthorityBranchIds.Contains(x.Id) && x.IsActive))
                .ToDictionary(b => b.Id, b => b.Name);
        }

        /// <summary>
        /// Returns branch role names for the given user and branch.
        /// </summary>
        public async Task<string[]?> GetUserBranchRolesAsync(Guid userId, Guid branchId)
        {
            // Null when the user has no record or is not assigned to this branch. Otherwise the
            // stored Roles array is returned as is.
            var authority = (await UserBranchAuthoritiesRepository.FindAsync(t => t.UserId == userId))
                ?.UserAuthorityBranchConfigurations.FirstOrDefault(x => x.AuthorityBranchId == branchId);
            return authority?.Roles;
        }

        /// <summary>
        /// Returns active users holding the permission directly, through an identity role,
        /// or through a branch role on the given branch.
        /// Branch role assignments are loaded by branch and matched against role names in memory.
        /// </summary>
        public async Task<List<AuthorityBranchPermissionUserDto>> GetPermissionUsersAsync(Guid branchId, string permissionName, string? filter, int maxResultCount)
        {
            var query = await GetPermissionUsersQueryAsync(branchId, permissionName);
            // A null query means no user or role grant of this permission exists at all.
            if (query == null)
            {
                return new List<AuthorityBranchPermissionUserDto>();
            }

            if (!filter.IsNullOrWhiteSpace())
            {
                // NormalizedUserName is matched directly against the upper-cased term, while Name
                // and Surname are upper-cased inside the query. For example, the filter " ann "
                // becomes "ANN" and matches the name "Joanna".
                var term = filter!.Trim().ToUpperInvariant();
                query = query.Where(u => u.NormalizedUserName.Contains(term) ||
                    (u.Name != null && u.Name.ToUpper().Contains(term)) ||
                    (u.Surname != null && u.Surname.ToUpper().Contains(term)));
            }

            // The count is clamped to 1..100. For example, 0 becomes 1 and 500 becomes 100. The
            // ordering by name, then surname, then user name decides which users fall inside that
            // limit.
            return await _asyncExecuter.ToListAsync(
                query.OrderBy(u => u.Name)
                    .ThenBy(u => u.Surname)
                    .ThenBy(u => u.UserName)
                    .Take(Math.Clamp(maxResultCount, 1, MaxPermissionUsers))
                    .Select(u => new AuthorityBranchPermissionUserDto
                    {
                        Id = u.Id,
                        UserName = u.UserName,
                        Name = u.Name,
                        Surname = u.Surname
                    }));
        }

        /// <summary>
        /// Returns which of the requested user ids still qualify for branch permission (person-grant + active branch users).
        /// </summary>
        public async Task<List<Guid>> FilterPermissionUsersAsync(Guid branchId, string permissionName, Guid[] userIds)
        {
            // A null array counts as empty. Duplicates are removed before the cap, so at most 100
            // distinct ids are checked and any after those are never returned. With nothing
            // requested, the permission query is skipped.
            var requested = (userIds ?? Array.Empty<Guid>()).Distinct().Take(MaxPermissionUsers).ToList();
            var query = requested.Count == 0 ? null : await GetPermissionUsersQueryAsync(branchId, permissionName);
            if (query == null)
            {
                return new List<Guid>();
            }

            // The result is the subset of the requested ids that pass the permission and
            // active-user conditions.
            return await _asyncExecuter.ToListAsync(
                query.Where(u => requested.Contains(u.Id)).Select(u => u.Id));
        }

        protected virtual async Task<IQueryable<IdentityUser>?> GetPermissionUsersQueryAsync(Guid branchId, string permissionName)
        {
            var permissionQ = await _permissionGrantRepository.GetQueryableAsync();
            // Only grants whose provider is "U" or "R" are loaded, and only their provider name
            // and key. The code treats "U" keys as user ids and "R" keys as role names. Grants
            // from any other provider are ignored.
            var grants = await _asyncExecuter.ToListAsync(
                permissionQ.Where(g => g.Name == permissionName &&
                    (g.ProviderName == "U" || g.ProviderName == "R"))
                    .Select(g => new { g.ProviderName, g.ProviderKey }));

            // Keys that fail to parse become Guid.Empty and are then dropped, together with any
            // literal empty Guid.
            var userIds = grants.Where(g => g.ProviderName == "U")
                .Select(g => Guid.TryParse(g.ProviderKey, out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .ToList();

            // Role names go into a case-insensitive set, so "Admin" and "admin" count as one role.
            // The same comparer is used for the in-memory branch-role match below.
            var roleNames = grants.Where(g => g.ProviderName == "R")
                .Select(g => g.ProviderKey)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (userIds.Count == 0 && roleNames.Count == 0)
            {
                return null;
            }

            // Upper-cased to compare with IdentityRole.NormalizedName inside the database query.
            var normalizedRoleNames = roleNames.Select(r => r.ToUpperInvariant()).ToList();

            var roleQ = await _roleRepository.GetQueryableAsync();
            // Granted role names with no matching identity role give no id here, but they can
            // still match branch roles below.
            var roleIds = await _asyncExecuter.ToListAsync(
                roleQ.Where(r => normalizedRoleNames.Contains(r.NormalizedName)).Select(r => r.Id));

            // The database narrows records to users with any configuration on this branch. The
            // role check then runs in memory and requires that same branch's configuration to hold
            // a granted role. For example, with a grant to "manager", Roles ["Manager"] on this
            // branch qualifies, but on another branch it does not.
            var userAuthorityBranchUserIds = roleNames.Count == 0
                ? new List<Guid>()
                : (await UserBranchAuthoritiesRepository.GetListAsync(x =>
                        x.UserAuthorityBranchConfigurations.Any(c => c.AuthorityBranchId == branchId)))
                    .Where(x => x.UserAuthorityBranchConfigurations.Any(c =>
                        c.AuthorityBranchId == branchId && c.Roles.Any(roleNames.Contains)))
                    .Select(x => x.UserId)
                    .ToList();

            // Merges direct grantees with branch-role holders, without duplicates.
            userIds = userIds.Concat(userAuthorityBranchUserIds).Distinct().ToList();

            var userQ = await _userRepository.GetQueryableAsync();

            // Returned unexecuted so that callers can add a filter, ordering and paging. Users are
            // included by id or by identity role membership, but inactive users never are, even
            // with a direct grant.
            return userQ.Where(u => u.IsActive &&
                (userIds.Contains(u.Id) || u.Roles.Any(r => roleIds.Contains(r.RoleId))));
        }

        /// <summary>
        /// When id is given it takes precedence, and normalizedName is used only when id is null.
        /// </summary>
        protected virtual async Task<BranchAuthorityConfigurationCacheItem> GetCacheItemAsync(Guid? id, string normalizedName)
        {
            var cacheKey = CalculateCacheKey(id, normalizedName);
            // With considerUow, an ABP cache read also sees values set earlier in the current unit
            // of work, and a write is applied when that unit of work completes.
            var cacheItem = await Cache.GetAsync(cacheKey, considerUow: true);
            // A cached item with a null Value counts as a miss. Branches that were not found are
            // cached as null but are looked up again on every call.
            if (cacheItem?.Value != null) return cacheItem;

            // The lock is keyed by the cache key, so concurrent misses for the same branch are
            // serialized: a caller waits up to five seconds for the lock. If the lock cannot be
            // acquired by then, the call fails instead of reading the repository without it.
            await using var handle = await _distributedLock.TryAcquireAsync(cacheKey, TimeSpan.FromSeconds(5));
            // TryAcquireAsync returns null when the wait times out.
            if (handle == null)
            {
                throw new AbpException("cannot acquire cache lock.");
            }

            if (id != null)
            {
                var authority = await AuthorityBranchRepository.FindAsync(id.Value);
                if (authority is null)
                {
                    // Only Guid.Empty requested by an admin user gets the synthetic configuration.
                    // Any other missing id caches and returns a null Value.
                    if (id == Guid.Empty && BranchAuthorityAdmin.IsAdmin(CurrentUser.UserName))
                    {
                        // Init branch authority, should use migration script, here is fake for demo.
                        return await SetCacheAsync(cacheKey, new BranchAuthorityConfiguration
                        {
                            Id = id.Value,
                            NormalizedName = "Default001",
                            Name = "Default001",
                            IsActive = true
                        });
                    }
                    else return await SetCacheAsync(cacheKey, null);
                }
                else return await SetCacheAsync(cacheKey, new BranchAuthorityConfiguration
                {
                    Id = authority.Id,
                    NormalizedName = authority.NormalizedName,
                    Name = authority.Name,
                    IsActive = authority.IsActive
                });
            }

            // Reached only when id is null. A blank name falls through to the exception below.
            if (!normalizedName.IsNullOrWhiteSpace())
            {
                // Compares the exact string passed in. FindAsync(string) has already upper-cased
                // it, but a direct call with other casing may not match.
                var branchAuthority = await AuthorityBranchRepository.FindAsync(x => x.NormalizedName == normalizedName);

                if (branchAuthority is null) return await SetCacheAsync(cacheKey, null);
                else return await SetCacheAsync(cacheKey, new BranchAuthorityConfiguration
                {
                    Id = branchAuthority.Id,
                    NormalizedName = branchAuthority.NormalizedName,
                    Name = branchAuthority.Name,
                    IsActive = branchAuthority.IsActive
                });
            }

            // Reached when id is null and the name is null, empty or whitespace.
            throw new AbpException("Both id and normalizedName can't be invalid.");
        }

        protected virtual async Task<BranchAuthorityConfigurationCacheItem> SetCacheAsync(string cacheKey, BranchAuthorityConfiguration? branchAuthority)
        {
            // A null configuration is wrapped too, so callers always get an item and check its
            // Value.
            var cacheItem = new BranchAuthorityConfigurationCacheItem(branchAuthority);
            await Cache.SetAsync(cacheKey, cacheItem, considerUow: true);
            return cacheItem;
        }

        protected virtual string CalculateCacheKey(Guid? id, string? normalizedName)
        {
            // The name is upper-cased again so that keys match no matter which caller or override
            // passes it.
            return BranchAuthorityConfigurationCacheItem.CalculateCacheKey(id, normalizedName?.ToUpperInvariant());
        }
    }
}
