/*
 * Gives each test a fresh module application through xUnit's IAsyncLifetime, so nothing carries
 * over between tests. xUnit calls InitializeAsync before the test body, and every helper here
 * depends on it because they resolve services through Get. The helpers create branches, assign
 * users to branches, set a thread principal, and fill or probe the four cache entries for one user
 * that a membership change may evict.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using EvviRel.BranchAuthority.Abstractions;
using EvviRel.BranchAuthorityManagement;
using EvviRel.BranchAuthorityManagement.BranchAuthority;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Caching;
using Volo.Abp.Security.Claims;
using Xunit;

namespace Security.Tests;

/// <summary>
/// Starts the module as a host does, one application a test.
/// </summary>
public abstract class ModuleTestBase : IAsyncLifetime
{
    /// <summary>
    /// Set only in InitializeAsync; any member used before that call fails with a
    /// NullReferenceException.
    /// </summary>
    private IAbpApplicationWithInternalServiceProvider _application = null!;

    protected IServiceProvider Services => _application.ServiceProvider;
    /// <summary>
    /// Resolved again on every access rather than kept in a field.
    /// </summary>
    protected IBranchAuthorityManager Manager => Get<IBranchAuthorityManager>();
    protected IBranchAuthorityStore Store => Get<IBranchAuthorityStore>();

    public async Task InitializeAsync()
    {
        _application = await AbpApplicationFactory.CreateAsync<BranchAuthorityManagementDomainModule>();
        // Module initialization has to finish before Services can hand out working services.
        await _application.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        // Shutdown runs before Dispose, so modules shut down while the service provider still
        // exists.
        await _application.ShutdownAsync();
        _application.Dispose();
    }

    /// <summary>
    /// GetRequiredService throws if the type is not registered, so a missing registration fails the
    /// test at once.
    /// </summary>
    protected T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    protected async Task<Guid> CreateBranchAsync(string name)
    {
        // The id is made here and passed in, so the caller knows it without reading the branch
        // back.
        var id = Guid.NewGuid();
        await Manager.CreateAuthorityBranchAsync(id, name, null);
        return id;
    }

    protected Task AssignAsync(Guid userId, params UserAuthorityBranchConfigurationArgs[] args)
    {
        // An empty params call passes an empty list rather than null.
        return Manager.CreateUserBranchAuthoritiesAsync(userId, args.ToList());
    }

    protected static UserAuthorityBranchConfigurationArgs Entry(Guid branchId, bool isDefault, params string[] roles)
    {
        // For example, Entry(north, true, "Clerk") makes north the user's default branch, with the
        // role Clerk.
        return new UserAuthorityBranchConfigurationArgs { AuthorityBranchId = branchId, IsDefault = isDefault, Roles = roles };
    }

    protected static void SignIn(string userName)
    {
        // Only a user-name claim is set, with no user id.
        Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(AbpClaimTypes.UserName, userName) }));
    }

    /// <summary>
    /// Fills the four entries that a membership change may evict.
    /// </summary>
    protected async Task FillUserCachesAsync(Guid userId)
    {
        // Both membership caches use this same key, built from the user id and a null second
        // argument.
        var key = EvviRelUserAuthorityBranchesCacheItem.CalculateCacheKey(userId, null);
        await Get<IDistributedCache<EvviRelUserAuthorityBranchesCacheItem>>().SetAsync(key, new());
        await Get<IDistributedCache<EvviRelUserAuthorityBranchesLastKnownGoodCacheItem>>().SetAsync(key, new());
        var branchCache = Get<IDistributedCache<BranchAuthorityConfigurationCacheItem>>();
        // The stored item carries null, but the entry itself exists, so CachedAsync reports it as
        // present.
        await branchCache.SetAsync(BranchAuthorityConfigurationCacheItem.CalculateDefaultUserBranchCacheKey(userId), new(null));
        await branchCache.SetAsync(BranchAuthorityConfigurationCacheItem.CalculateLastKnownGoodDefaultUserBranchCacheKey(userId), new(null));
    }

    /// <summary>
    /// Which of the four entries are cached: membership, last-known-good membership, default
    /// branch, last-known-good default branch.
    /// </summary>
    protected async Task<(bool, bool, bool, bool)> CachedAsync(Guid userId)
    {
        var key = EvviRelUserAuthorityBranchesCacheItem.CalculateCacheKey(userId, null);
        var branchCache = Get<IDistributedCache<BranchAuthorityConfigurationCacheItem>>();
        // Each element is true when GetAsync returns an entry. After FillUserCachesAsync the
        // result is (true, true, true, true); if only the two membership entries are evicted, it
        // reads (false, false, true, true).
        return (await Get<IDistributedCache<EvviRelUserAuthorityBranchesCacheItem>>().GetAsync(key) != null,
            await Get<IDistributedCache<EvviRelUserAuthorityBranchesLastKnownGoodCacheItem>>().GetAsync(key) != null,
            await branchCache.GetAsync(BranchAuthorityConfigurationCacheItem.CalculateDefaultUserBranchCacheKey(userId)) != null,
            await branchCache.GetAsync(BranchAuthorityConfigurationCacheItem.CalculateLastKnownGoodDefaultUserBranchCacheKey(userId)) != null);
    }
}
