/*
 * Writes branches and per-user branch assignments through repositories and keeps three distributed
 * caches consistent with those writes. After user assignments change, the membership and
 * last-known-good caches and the default-branch entries are evicted. When a branch's active flag
 * flips, only the membership caches of its members are evicted. Eviction is queued on the current
 * unit of work's completion when one exists, so it follows the commit, and runs immediately
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvviRel.BranchAuthority.Abstractions;
using JetBrains.Annotations;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
namespace EvviRel.BranchAuthorityManagement.BranchAuthority;
public class BranchAuthorityManager : DomainService, IBranchAuthorityManager
{
    protected readonly IRepository<AuthorityBranch, Guid> AuthorityBranchRepository;
    protected readonly IRepository<UserBranchAuthorities, Guid> UserBranchAuthoritiesRepository;
    protected readonly IDistributedCache<EvviRelUserAuthorityBranchesCacheItem> UserBranchesCache;
    protected readonly IDistributedCache<EvviRelUserAuthorityBranchesLastKnownGoodCacheItem> LastKnownGoodUserBranchesCache;
    protected readonly IDistributedCache<BranchAuthorityConfigurationCacheItem> BranchConfigurationCache;
    /// <summary>
    /// Resolved lazily through the domain service's provider on each access rather than injected in
    /// the constructor.
    /// </summary>
    protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();

    public BranchAuthorityManager(IRepository<AuthorityBranch, Guid> authorityBranchRepository,
        IRepository<UserBranchAuthorities, Guid> userBranchAuthoritiesRepository,
        IDistributedCache<EvviRelUserAuthorityBranchesCacheItem> userBranchesCache,
        IDistributedCache<EvviRelUserAuthorityBranchesLastKnownGoodCacheItem> lastKnownGoodUserBranchesCache,
        IDistributedCache<BranchAuthorityConfigurationCacheItem> branchConfigurationCache)
    {
        AuthorityBranchRepository = authorityBranchRepository;
        UserBranchAuthoritiesRepository = userBranchAuthoritiesRepository;
        UserBranchesCache = userBranchesCache;
        LastKnownGoodUserBranchesCache = lastKnownGoodUserBranchesCache;
        BranchConfigurationCache = branchConfigurationCache;
    }

    /// <summary>
    /// The new branch starts active with a normalized name derived from the name, and no cache is
    /// evicted here.
    /// </summary>
    public virtual async Task CreateAuthorityBranchAsync(Guid id, string name, Guid? tenantId)
    {
        await AuthorityBranchRepository.InsertAsync(new AuthorityBranch(id, name, tenantId: tenantId));
    }

    /// <summary>
    /// Replaces the user's whole configuration list, creating the user's record first if it does
    /// not exist.
    /// </summary>
    public virtual async Task CreateUserBranchAuthoritiesAsync(Guid userId, List<UserAuthorityBranchConfigurationArgs> userAuthorityBranchConfigurations)
    {
        var userBranchAuthority = await GetOrCreateUserBranchAuthorityAsync(userId);
        var userAuthorityBranchConfigurationList = userAuthorityBranchConfigurations.Select(x => new UserAuthorityBranchConfiguration(x.AuthorityBranchId, x.Roles, x.IsDefault))
            .ToList();
        // Example: the args list A (ApplyToAllBranches, roles [r]) and B while the repository
        // holds A, B, C and D. C and D are then added with roles [r] and IsDefault false. Inactive
        // branches are not filtered out.
        if (userAuthorityBranchConfigurations.Any(x => x.ApplyToAllBranches))
        {
            // Find returns the first match, so if several args set ApplyToAllBranches, only the
            // first one's roles are copied to the extra branches.
            UserAuthorityBranchConfigurationArgs? applyToAllConfiguration = userAuthorityBranchConfigurations.Find(x => x.ApplyToAllBranches);
            List<Guid> selectedAuthorityBranchIds = userAuthorityBranchConfigurations.Select(x => x.AuthorityBranchId).ToList();
            var extraBranches = (await AuthorityBranchRepository.GetQueryableAsync()).Where(x => !selectedAuthorityBranchIds.Contains(x.Id))
                .Select(x => x.Id).ToList();
            userAuthorityBranchConfigurationList.AddRange(extraBranches.Select(x => new UserAuthorityBranchConfiguration(x, applyToAllConfiguration!.Roles, false)).ToList());
        }
        userBranchAuthority.AddManyUserAuthorityBranchConfigurations(userAuthorityBranchConfigurationList);
        // Default-branch keys are evicted too, because the new list can move the IsDefault flag.
        await EvictMembershipAfterCommitAsync(new[] { userId }, evictDefaultBranch: true);
    }
    /// <summary>
    /// Returns null when the user has no record, because of FirstOrDefault.
    /// </summary>
    public virtual async Task<UserBranchAuthorities> GetUserBranchAuthoritiesAsync(Guid userId)
    {
        return await UserBranchAuthoritiesRepository.FirstOrDefaultAsync(t => t.UserId == userId);
    }

    /// <summary>
    /// Works as an upsert: a missing branch is inserted and then updated with the given name and
    /// active state.
    /// </summary>
    public virtual async Task UpdateAuthorityBranchAsync(Guid id, string name, bool isActive, Guid? tenantId)
    {
        var authorityBranch = await AuthorityBranchRepository.FindAsync(id);
        // Captured before any mutation; it stays null for a newly inserted branch, so creation
        // never triggers eviction.
        var wasActive = authorityBranch?.IsActive;
        if (authorityBranch is null)
        {
            authorityBranch = new AuthorityBranch(id, name, tenantId: tenantId);
            await AuthorityBranchRepository.InsertAsync(authorityBranch);
        }
        authorityBranch.SetName(name);
        // The normalized name is always recomputed from the name, overwriting any custom value.
        authorityBranch.SetNormalizedName(name.ToUpperInvariant());
        if (isActive)
        {
            authorityBranch.Activate();
        }
        else
        {
            authorityBranch.DeActivate();
        }
        await AuthorityBranchRepository.UpdateAsync(authorityBranch);
        // Evicts only on a real transition of an existing branch; for example, active true with
        // isActive false evicts, while a rename alone does not.
        if (wasActive.HasValue && wasActive.Value != isActive)
        {
            var memberIds = await GetBranchMemberUserIdsAsync(id);
            if (memberIds.Count > 0)
            {
                // Default-branch entries are kept because toggling the active flag does not change
                // any IsDefault flag.
                await EvictMembershipAfterCommitAsync(memberIds, evictDefaultBranch: false);
            }
        }
    }

    protected virtual async Task EvictMembershipAfterCommitAsync(
        [NotNull] IReadOnlyCollection<Guid> userIds,
        bool evictDefaultBranch)
    {
        // The tenant is captured now because the deferred callback may run when CurrentTenant has
        // changed; EvictAsync restores it.
        var tenantId = CurrentTenant.Id;
        async Task EvictAsync()
        {
            using (CurrentTenant.Change(tenantId))
            {
                // The membership cache and the last-known-good cache share one key per user and
                // tenant, so one key list clears both.
                var membershipKeys = userIds.Select(userId => EvviRelUserAuthorityBranchesCacheItem.CalculateCacheKey(userId, tenantId)).ToList();
                await UserBranchesCache.RemoveManyAsync(membershipKeys);
                await LastKnownGoodUserBranchesCache.RemoveManyAsync(membershipKeys);
                if (evictDefaultBranch)
                {
                    // Each user contributes two keys, the default-branch key and its
                    // last-known-good counterpart, both computed from the user ID alone.
                    var defaultBranchKeys = userIds.SelectMany(userId => new[]
                    {
                    BranchAuthorityConfigurationCacheItem.CalculateDefaultUserBranchCacheKey(userId),
                    BranchAuthorityConfigurationCacheItem.CalculateLastKnownGoodDefaultUserBranchCacheKey(userId)
                    }).ToList();
                    await BranchConfigurationCache.RemoveManyAsync(defaultBranchKeys);
                }
            }
        }

        var unitOfWork = UnitOfWorkManager.Current;
        if (unitOfWork != null)
        {
            // Registered as a completion handler, so nothing is evicted if the unit of work never
            // completes.
            unitOfWork.OnCompleted(EvictAsync);
            return;
        }
        await EvictAsync();
    }

    public virtual async Task<bool> IsDefaultBranchAsync(Guid branchId)
    {
        var queryable = await UserBranchAuthoritiesRepository.GetQueryableAsync();

        // True when any user's configuration marks this branch as default.
        return queryable.Any(x => x.UserAuthorityBranchConfigurations.Any(config => config.AuthorityBranchId == branchId && config.IsDefault));
    }

    /// <summary>
    /// Returns every user whose configurations reference the branch, whether or not it is their
    /// default.
    /// </summary>
    protected virtual async Task<List<Guid>> GetBranchMemberUserIdsAsync(Guid branchId)
    {
        var queryable = await UserBranchAuthoritiesRepository.GetQueryableAsync();
        return await AsyncExecuter.ToListAsync(
            queryable.Where(x => x.UserAuthorityBranchConfigurations.Any(config => config.AuthorityBranchId == branchId))
                .Select(x => x.UserId));
    }

    protected virtual async Task<UserBranchAuthorities> GetOrCreateUserBranchAuthorityAsync(Guid userId)
    {
        var userBranchAuthority = await UserBranchAuthoritiesRepository.FirstOrDefaultAsync(t => t.UserId == userId);
        // A missing record is created with a new ID and an empty configuration list.
        userBranchAuthority ??= await UserBranchAuthoritiesRepository.InsertAsync(new UserBranchAuthorities(Guid.NewGuid(), userId));
        return userBranchAuthority;
    }
}
