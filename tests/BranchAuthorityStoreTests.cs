/*
 * Checks the branch authority store's reads against branches and assignments made through the
 * manager. It covers lookups by name and id, the lock taken around a lookup, the built-in branch
 * for the empty id, listing, and a user's default branch, active branches and roles. Empty and
 * unknown inputs are checked beside the normal ones, since the store answers them in different
 * ways: null, an empty result or an exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EvviRel.BranchAuthority.Abstractions;
using Volo.Abp;
using Volo.Abp.Caching;
using Volo.Abp.DistributedLocking;
using Xunit;

namespace Security.Tests;

public class BranchAuthorityStoreTests : ModuleTestBase
{
    [Fact]
    public async Task Find_looks_a_branch_up_by_name_in_any_case_and_by_id_through_the_cache()
    {
        var id = await CreateBranchAsync("North");

        Assert.Equal(id, (await Store.FindAsync("north")).Id);
        Assert.Equal(id, Store.Find("NORTH").Id);
        Assert.Equal("North", Store.Find(id).Name);
        // The lookup by id left an entry under the id-only key, and its Value is the branch itself
        // rather than a null marker for a miss.
        var cached = await Get<IDistributedCache<BranchAuthorityConfigurationCacheItem>>()
            .GetAsync(BranchAuthorityConfigurationCacheItem.CalculateCacheKey(id, null));
        Assert.Equal("North", cached!.Value!.Name);
    }

    [Fact]
    public async Task FindAsync_waits_for_a_held_lock_and_fails_while_it_stays_held_or_without_id_or_name()
    {
        var id = await CreateBranchAsync("North");
        var distributedLock = Get<IAbpDistributedLock>();
        // Holding a lock under this name-only key blocks a name lookup, which shows the store
        // locks under that same key.
        var key = BranchAuthorityConfigurationCacheItem.CalculateCacheKey(null, "NORTH");

        await using (await distributedLock.TryAcquireAsync(key))
        {
            // While the test keeps the lock for the whole call, the store gets none and throws
            // AbpException.
            await Assert.ThrowsAsync<AbpException>(() => Store.FindAsync("north"));
        }
        var handle = await distributedLock.TryAcquireAsync(key);
        // This lookup starts while the lock is held and succeeds once the handle is released, so
        // the store waits for the lock rather than failing at once.
        var lookup = Store.FindAsync("north");
        await handle!.DisposeAsync();
        Assert.Equal(id, (await lookup).Id);
        // A whitespace-only name gives neither an id nor a name to look up by, so it throws as
        // well.
        await Assert.ThrowsAsync<AbpException>(() => Store.FindAsync(" "));
    }

    [Fact]
    public async Task FindAsync_gives_only_the_admin_the_built_in_branch_for_the_empty_id()
    {
        // The same empty id answers differently by signed-in user name: null for bob, a built-in
        // branch named Default001 for admin.
        SignIn("bob");
        Assert.Null(await Store.FindAsync(Guid.Empty));

        SignIn("admin");
        Assert.Equal("Default001", (await Store.FindAsync(Guid.Empty)).Name);
    }

    [Fact]
    public async Task GetListAsync_lists_every_branch_active_or_not()
    {
        await CreateBranchAsync("North");
        // South is created and then deactivated, yet it is still listed.
        await Manager.UpdateAuthorityBranchAsync(await CreateBranchAsync("South"), "South", false, null);

        Assert.Equal(new[] { ("NORTH", true), ("SOUTH", false) },
            (await Store.GetListAsync()).OrderBy(b => b.Name).Select(b => (b.NormalizedName, b.IsActive)));
    }

    [Fact]
    public async Task FindDefaultUserBranchAsync_returns_the_default_branch_or_null_without_one()
    {
        Guid north = await CreateBranchAsync("North"), south = await CreateBranchAsync("South");
        Guid userId = Guid.NewGuid(), noDefaultUserId = Guid.NewGuid();
        await AssignAsync(userId, Entry(north, false, "Clerk"), Entry(south, true, "Clerk"));
        await AssignAsync(noDefaultUserId, Entry(north, false, "Clerk"));

        Assert.Equal(south, (await Store.FindDefaultUserBranchAsync(userId))!.Id);
        // A user whose assignments include no default, and a user with no assignments at all, both
        // get null.
        Assert.Null(await Store.FindDefaultUserBranchAsync(noDefaultUserId));
        Assert.Null(await Store.FindDefaultUserBranchAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task GetUserAuthorityBranchConfigurationsAsync_leaves_inactive_branches_out()
    {
        Guid north = await CreateBranchAsync("North"), south = await CreateBranchAsync("South");
        await Manager.UpdateAuthorityBranchAsync(south, "South", false, null);
        var userId = Guid.NewGuid();
        await AssignAsync(userId, Entry(north, true, "Clerk"), Entry(south, false, "Clerk"));

        // South was deactivated before the assignment, so only North's name comes back; an unknown
        // user gets an empty dictionary rather than null.
        Assert.Equal("North", Assert.Single(await Store.GetUserAuthorityBranchConfigurationsAsync(userId)).Value);
        Assert.Empty(await Store.GetUserAuthorityBranchConfigurationsAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task GetUserBranchRolesAsync_returns_the_roles_in_that_branch_or_null()
    {
        Guid north = await CreateBranchAsync("North"), south = await CreateBranchAsync("South");
        var userId = Guid.NewGuid();
        await AssignAsync(userId, Entry(north, true, "Clerk", "Auditor"));

        // Roles come back in the order they were given; a branch the user does not hold yields
        // null, not an empty array.
        Assert.Equal(new[] { "Clerk", "Auditor" }, await Store.GetUserBranchRolesAsync(userId, north));
        Assert.Null(await Store.GetUserBranchRolesAsync(userId, south));
    }
}
