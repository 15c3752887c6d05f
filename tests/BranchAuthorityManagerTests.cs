/*
 * Exercises the branch authority manager through the module's services: creating and updating
 * branches, replacing a user's branch assignments, reading them back and checking defaults. Each
 * test builds its own branches and users through the base class helpers, then checks repository
 * contents or the four flags CachedAsync reports for a user's cached entries. The eviction tests
 * depend on order: caches are filled first, then a change is made, then the flags are read, so a
 * true flag shows that an entry survived the change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EvviRel.BranchAuthority.Abstractions;
using EvviRel.BranchAuthorityManagement;
using EvviRel.BranchAuthorityManagement.BranchAuthority;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using Xunit;

namespace Security.Tests;

public class BranchAuthorityManagerTests : ModuleTestBase
{
    [Fact]
    public void Module_serves_the_manager_the_store_and_the_current_branch()
    {
        Assert.IsType<BranchAuthorityManager>(Manager);
        Assert.IsType<BranchAuthorityStore>(Store);
        Assert.IsType<CurrentAuthorityBranch>(Get<ICurrentAuthorityBranch>());
    }

    [Fact]
    public async Task CreateAuthorityBranchAsync_creates_an_active_branch_and_refuses_a_blank_name()
    {
        var id = await CreateBranchAsync("Main");

        var branch = await Get<IRepository<AuthorityBranch, Guid>>().FindAsync(id);
        Assert.Equal(("Main", "MAIN", true), (branch!.Name, branch.NormalizedName, branch.IsActive));
        // A whitespace-only name is refused with ArgumentException, not only an empty one.
        await Assert.ThrowsAsync<ArgumentException>(() => Manager.CreateAuthorityBranchAsync(Guid.NewGuid(), " ", null));
    }

    [Fact]
    public async Task UpdateAuthorityBranchAsync_renames_deactivates_and_creates_a_missing_branch()
    {
        var id = await CreateBranchAsync("Main");
        var missingId = Guid.NewGuid();

        await Manager.UpdateAuthorityBranchAsync(id, "Head office", false, null);
        // An id with no branch is not an error: the update creates that branch with the given name
        // and active flag.
        await Manager.UpdateAuthorityBranchAsync(missingId, "New", false, null);

        var branches = await Get<IRepository<AuthorityBranch, Guid>>().GetListAsync();
        Assert.Equal(new[] { ("Head office", "HEAD OFFICE", false), ("New", "NEW", false) },
            branches.OrderBy(b => b.Name).Select(b => (b.Name, b.NormalizedName, b.IsActive)));
        Assert.Contains(branches, b => b.Id == missingId);
    }

    [Fact]
    public async Task UpdateAuthorityBranchAsync_evicts_the_members_only_when_an_existing_branch_flips_IsActive()
    {
        var id = await CreateBranchAsync("Main");
        var other = await CreateBranchAsync("Other");
        Guid member = Guid.NewGuid(), outsider = Guid.NewGuid();
        await AssignAsync(member, Entry(id, true, "Clerk"));
        await AssignAsync(outsider, Entry(other, true, "Clerk"));
        await FillUserCachesAsync(member);
        await FillUserCachesAsync(outsider);

        // Renaming while keeping IsActive true, and creating a new branch, leave all four of the
        // member's flags set; only flipping IsActive on an existing branch evicts.
        await Manager.UpdateAuthorityBranchAsync(id, "Renamed", true, null);
        await Manager.UpdateAuthorityBranchAsync(Guid.NewGuid(), "Created", false, null);
        Assert.Equal((true, true, true, true), await CachedAsync(member));

        // Deactivating Main clears the member's first two flags but not the last two, and the
        // outsider, who only holds Other, keeps all four.
        await Manager.UpdateAuthorityBranchAsync(id, "Renamed", false, null);
        Assert.Equal((false, false, true, true), await CachedAsync(member));
        Assert.Equal((true, true, true, true), await CachedAsync(outsider));
    }

    [Fact]
    public async Task CreateUserBranchAuthoritiesAsync_gives_unlisted_branches_the_first_apply_to_all_roles_and_replaces_the_set()
    {
        Guid a = await CreateBranchAsync("A"), b = await CreateBranchAsync("B"), c = await CreateBranchAsync("C");
        // C is made inactive yet still receives the apply-to-all roles below, so inactivity does
        // not keep a branch out of the assignment.
        await Manager.UpdateAuthorityBranchAsync(c, "C", false, null);
        var userId = Guid.NewGuid();

        var first = Entry(a, true, "x");
        first.ApplyToAllBranches = true;
        var second = Entry(b, false, "y");
        second.ApplyToAllBranches = true;
        // Both entries set ApplyToAllBranches, but C gets first's role "x", so the first such
        // entry wins; C is not default even though first is, so unlisted branches never become
        // default.
        await AssignAsync(userId, first, second);

        var configurations = (await Manager.GetUserBranchAuthoritiesAsync(userId)).UserAuthorityBranchConfigurations;
        Assert.Equal(new[] { (a, "x", true), (b, "y", false), (c, "x", false) },
            configurations.Select(x => (x.AuthorityBranchId, string.Join(",", x.Roles), x.IsDefault)));

        // A second assignment replaces the whole set rather than adding to it: only b remains.
        await AssignAsync(userId, Entry(b, true, "z"));
        Assert.Equal(b, Assert.Single((await Manager.GetUserBranchAuthoritiesAsync(userId)).UserAuthorityBranchConfigurations).AuthorityBranchId);
    }

    [Fact]
    public async Task CreateUserBranchAuthoritiesAsync_evicts_after_the_unit_of_work_completes_or_at_once_without_one()
    {
        var branchId = await CreateBranchAsync("Main");
        var userId = Guid.NewGuid();
        await FillUserCachesAsync(userId);

        using (var unitOfWork = Get<IUnitOfWorkManager>().Begin())
        {
            await AssignAsync(userId, Entry(branchId, true, "Clerk"));
            // Inside the open unit of work the old cache entries are still present; eviction waits
            // for CompleteAsync.
            Assert.Equal((true, true, true, true), await CachedAsync(userId));
            await unitOfWork.CompleteAsync();
        }
        Assert.Equal((false, false, false, false), await CachedAsync(userId));

        await FillUserCachesAsync(userId);
        // With no unit of work open, eviction happens during the call itself.
        await AssignAsync(userId, Entry(branchId, false, "Clerk"));
        Assert.Equal((false, false, false, false), await CachedAsync(userId));
    }

    [Fact]
    public async Task GetUserBranchAuthoritiesAsync_returns_the_users_record_or_null()
    {
        var branchId = await CreateBranchAsync("Main");
        var userId = Guid.NewGuid();
        await AssignAsync(userId, Entry(branchId, true, "Clerk"));

        Assert.Equal(userId, (await Manager.GetUserBranchAuthoritiesAsync(userId)).UserId);
        // A user who was never assigned gets null, not an empty record.
        Assert.Null(await Manager.GetUserBranchAuthoritiesAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task IsDefaultBranchAsync_is_true_only_for_a_branch_that_is_someones_default()
    {
        Guid main = await CreateBranchAsync("Main"), side = await CreateBranchAsync("Side");
        await AssignAsync(Guid.NewGuid(), Entry(main, true, "Clerk"), Entry(side, false, "Clerk"));

        // main is the default of the user assigned above, so it counts; side is held by that user
        // but not as a default.
        Assert.True(await Manager.IsDefaultBranchAsync(main));
        Assert.False(await Manager.IsDefaultBranchAsync(side));
    }
}
