/*
 * Checks how the store finds the users who hold a permission in a branch and how it filters a
 * given list of users. SeedAsync must run first: it sets _branchId and seeds seven users, one for
 * each way of holding Orders.Approve or missing it. Grants go straight into the repository under
 * the providers U, R and C, and the assertions compare the user names or ids that come back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.PermissionManagement;
using Xunit;

namespace Security.Tests;

public class PermissionUsersTests : ModuleTestBase
{
    private const string Permission = "Orders.Approve";
    /// <summary>
    /// Set by SeedAsync; it holds the branch that the queries run against.
    /// </summary>
    private Guid _branchId;

    private async Task<IdentityUser> AddUserAsync(string userName, string name, string surname = "")
    {
        // Name and Surname are set because the search filter matches on them as well as on the
        // user name.
        return await Get<IRepository<IdentityUser, Guid>>().InsertAsync(new IdentityUser(Guid.NewGuid(), userName) { Name = name, Surname = surname });
    }

    private Task GrantAsync(string providerName, string providerKey, string permission = Permission)
    {
        return Get<IRepository<PermissionGrant, Guid>>().InsertAsync(new PermissionGrant(Guid.NewGuid(), permission, providerName, providerKey));
    }

    /// <summary>
    /// Each way of holding the permission, and each way of not holding it.
    /// </summary>
    private async Task<Guid[]> SeedAsync()
    {
        _branchId = await CreateBranchAsync("North");
        var otherBranchId = await CreateBranchAsync("South");
        var direct = await AddUserAsync("direct", "Joanna", "Zed");
        var byRole = await AddUserAsync("byrole", "Anna", "Young");
        var byBranchRole = await AddUserAsync("bybranchrole", "Anna", "Black");
        var inactive = await AddUserAsync("inactive", "Ann");
        // The flag is changed on the returned entity after insert; the expected results leave this
        // user out even though it has a direct grant.
        inactive.IsActive = false;
        var otherProvider = await AddUserAsync("otherprovider", "Annie");
        var otherBranch = await AddUserAsync("otherbranch", "Annabel");
        var otherPermission = await AddUserAsync("otherpermission", "Hanna");

        var editor = await Get<IRepository<IdentityRole, Guid>>().InsertAsync(new IdentityRole(Guid.NewGuid(), "Editor"));
        // The grant key "editor" is lowercase while the role is named "Editor", and the expected
        // results still include byrole.
        byRole.Roles.Add(new IdentityUserRole(editor.Id));
        await AssignAsync(byBranchRole.Id, Entry(_branchId, true, "Manager"));
        // In _branchId this user has only Clerk; Manager belongs to the other branch, so the
        // "manager" grant must not count here.
        await AssignAsync(otherBranch.Id, Entry(_branchId, true, "Clerk"), Entry(otherBranchId, false, "Manager"));

        await GrantAsync("U", direct.Id.ToString());
        await GrantAsync("U", inactive.Id.ToString());
        // A user grant whose key is not a Guid must be skipped without failing the query.
        await GrantAsync("U", "not-a-guid");
        await GrantAsync("R", "editor");
        await GrantAsync("R", "manager");
        // Only the U and R providers count; a grant under C does not make its user a holder.
        await GrantAsync("C", otherProvider.Id.ToString());
        await GrantAsync("U", otherPermission.Id.ToString(), "Orders.Delete");
        // The order of ids matters: FilterPermissionUsersAsync slices them, so ids[1..3] is byRole
        // and byBranchRole.
        return new[] { direct.Id, byRole.Id, byBranchRole.Id, inactive.Id, otherProvider.Id, otherBranch.Id, otherPermission.Id };
    }

    [Fact]
    public async Task GetPermissionUsersAsync_finds_active_holders_by_user_role_and_branch_role_grants_in_order()
    {
        await SeedAsync();

        var users = await Store.GetPermissionUsersAsync(_branchId, Permission, null, 10);

        // Only the three active holders come back, in ascending user-name order.
        Assert.Equal(new[] { "bybranchrole", "byrole", "direct" }, users.Select(u => u.UserName));
    }

    [Fact]
    public async Task GetPermissionUsersAsync_filters_on_user_name_name_or_surname_and_clamps_the_count()
    {
        await SeedAsync();

        // The search text is trimmed, and " ung " matches only the surname Young.
        Assert.Equal("byrole", Assert.Single(await Store.GetPermissionUsersAsync(_branchId, Permission, " ung ", 10)).UserName);
        Assert.Equal("direct", Assert.Single(await Store.GetPermissionUsersAsync(_branchId, Permission, "dir", 10)).UserName);
        // "anna" matches three holders, yet a count of 0 returns one user, the first in order, so
        // the count is raised to at least 1.
        Assert.Equal("bybranchrole", Assert.Single(await Store.GetPermissionUsersAsync(_branchId, Permission, "anna", 0)).UserName);
        for (var i = 0; i < 100; i++)
        {
            await GrantAsync("U", (await AddUserAsync($"user{i}", "Zoe")).Id.ToString());
        }
        // There are 103 holders now, and asking for 500 returns 100, which is the upper limit on
        // the count.
        Assert.Equal(100, (await Store.GetPermissionUsersAsync(_branchId, Permission, null, 500)).Count);
        Assert.Empty(await Store.GetPermissionUsersAsync(_branchId, "Nobody.Has", null, 10));
    }

    [Fact]
    public async Task FilterPermissionUsersAsync_keeps_the_requested_users_who_qualify()
    {
        var ids = await SeedAsync();

        // The results are sorted by position in ids, since the store's order is not asserted.
        // Direct is not in the request, so it is not returned even though it qualifies.
        Assert.Equal(ids[1..3], (await Store.FilterPermissionUsersAsync(_branchId, Permission, ids[1..])).OrderBy(x => Array.IndexOf(ids, x)));
        // An empty request list gives an empty result.
        Assert.Empty(await Store.FilterPermissionUsersAsync(_branchId, Permission, Array.Empty<Guid>()));
    }
}
