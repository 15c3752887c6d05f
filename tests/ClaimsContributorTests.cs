/*
 * Tests for two claim contributors: each one builds a principal, runs a contributor on a context
 * over the test application's services, and reads the claims back. A branch is made current only
 * inside a using scope from CurrentAuthorityBranch.Change, so each assertion depends on whether it
 * runs inside or outside such a scope.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using EvviRel.BranchAuthority.Abstractions;
using Melteria.Management;
using Volo.Abp.Security.Claims;
using Xunit;

namespace Security.Tests;

/// <summary>
/// Does the host's part: a context on the application's services, then ContributeAsync.
/// </summary>
public class ClaimsContributorTests : ModuleTestBase
{
    /// <summary>
    /// The extra claims go in before the Guest role, so each principal built here starts with
    /// exactly one role, Guest. That shows whether a contributor removed the roles, replaced them
    /// or kept them.
    /// </summary>
    private static ClaimsPrincipal Principal(Guid userId, string userName, params Claim[] claims)
    {
        var identity = new ClaimsIdentity(new[] { new Claim(AbpClaimTypes.UserId, userId.ToString()), new Claim(AbpClaimTypes.UserName, userName) });
        identity.AddClaims(claims);
        identity.AddClaim(new Claim(ClaimTypes.Role, "Guest"));
        return new ClaimsPrincipal(identity);
    }

    private async Task<string[]> RolesAfterAsync(ClaimsPrincipal principal)
    {
        // The contributor changes the principal in place, so the roles are read back from the same
        // object that was passed in.
        await new BranchAuthorityRoleClaims().ContributeAsync(new AbpClaimsPrincipalContributorContext(principal, Services));
        return principal.FindAll(ClaimTypes.Role).Select(c => c.Value).ToArray();
    }

    [Fact]
    public async Task DynamicBranchClaims_writes_one_BranchId_claim_with_the_current_branch()
    {
        var branchId = Guid.NewGuid();
        // A BranchId claim that already holds a different random id shows whether the contributor
        // replaces the claim or adds a second one.
        var principal = Principal(Guid.NewGuid(), "bob", new Claim("BranchId", Guid.NewGuid().ToString()));

        using (Get<CurrentAuthorityBranch>().Change(branchId))
        {
            await new DynamicBranchClaims().ContributeAsync(new AbpClaimsPrincipalContributorContext(principal, Services));
        }

        // Assert.Single fails if the old BranchId claim survives next to the new one.
        Assert.Equal(branchId.ToString(), Assert.Single(principal.FindAll("BranchId")).Value);
        // Once the scope is disposed, no branch is available again.
        Assert.False(Get<ICurrentAuthorityBranch>().IsAvailable);
    }

    [Fact]
    public async Task BranchAuthorityRoleClaims_replaces_the_roles_by_the_current_branch_roles_or_the_BranchId_claims()
    {
        Guid north = await CreateBranchAsync("North"), south = await CreateBranchAsync("South");
        var userId = Guid.NewGuid();
        // North is the default branch and lists Clerk twice; south is not the default and has only
        // Auditor.
        await AssignAsync(userId, Entry(north, true, "Clerk", "Clerk"), Entry(south, false, "Auditor"));

        using (Get<CurrentAuthorityBranch>().Change(north))
        {
            // With north current, the south BranchId claim is ignored, Guest is dropped and the
            // duplicate Clerk comes back once.
            Assert.Equal(new[] { "Clerk" }, await RolesAfterAsync(Principal(userId, "bob", new Claim("BranchId", south.ToString()))));
            // A principal without a user id keeps its roles untouched.
            Assert.Equal(new[] { "Guest" }, await RolesAfterAsync(new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Role, "Guest") }))));
        }
        using (Get<CurrentAuthorityBranch>().Change(Guid.NewGuid()))
        {
            // A current branch the user has no entry for leaves no roles at all.
            Assert.Empty(await RolesAfterAsync(Principal(userId, "bob")));
        }
        // Outside any scope, the BranchId claim picks south, so the roles become Auditor.
        Assert.Equal(new[] { "Auditor" }, await RolesAfterAsync(Principal(userId, "bob", new Claim("BranchId", south.ToString()))));
        // With no current branch and no BranchId claim, the principal's own roles are left as they
        // were.
        Assert.Equal(new[] { "Guest" }, await RolesAfterAsync(Principal(userId, "bob")));
    }

    [Fact]
    public async Task BranchAuthorityRoleClaims_lets_the_admin_keep_the_roles_in_the_empty_branch_without_branch_roles()
    {
        var adminId = Guid.NewGuid();

        using (Get<CurrentAuthorityBranch>().Change(Guid.Empty))
        {
            Assert.Equal(new[] { "Guest" }, await RolesAfterAsync(Principal(adminId, "admin")));
        }
    }
}
