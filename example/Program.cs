/*
 * Boots the branch authority domain module and creates two branches. It gives one user roles in
 * both inside a unit of work, then prints what the store reports back: the default branch, the
 * active branch names, the roles in one branch and a lookup by name in lower case. It then makes
 * South the current branch for a scope and runs two claims contributors over a principal holding
 * the user's id and a Guest role. Every claim except the user id is printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using EvviRel.BranchAuthority.Abstractions;
using EvviRel.BranchAuthorityManagement;
using EvviRel.BranchAuthorityManagement.BranchAuthority;
using Melteria.Management;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;

using var application = await AbpApplicationFactory.CreateAsync<BranchAuthorityManagementDomainModule>();
await application.InitializeAsync();
var services = application.ServiceProvider;
var manager = services.GetRequiredService<IBranchAuthorityManager>();
var store = services.GetRequiredService<IBranchAuthorityStore>();

Guid north = Guid.NewGuid(), south = Guid.NewGuid(), userId = Guid.NewGuid();
await manager.CreateAuthorityBranchAsync(north, "North", null);
await manager.CreateAuthorityBranchAsync(south, "South", null);
// The assignments are made inside a unit of work because, as the manager tests show, the user's
// cached branch entries are evicted only once CompleteAsync runs.
using (var unitOfWork = services.GetRequiredService<IUnitOfWorkManager>().Begin())
{
    await manager.CreateUserBranchAuthoritiesAsync(userId, new List<UserAuthorityBranchConfigurationArgs>
    {
        new() { AuthorityBranchId = north, Roles = new[] { "Manager" }, IsDefault = true },
        new() { AuthorityBranchId = south, Roles = new[] { "Clerk", "Auditor" } }
    });
    await unitOfWork.CompleteAsync();
}

Console.WriteLine($"Default branch: {(await store.FindDefaultUserBranchAsync(userId))?.Name}");
Console.WriteLine($"Active branches: {string.Join(", ", (await store.GetUserAuthorityBranchConfigurationsAsync(userId)).Values)}");
// GetUserBranchRolesAsync gives null for a branch the user does not hold, and string.Join throws
// on a null array, so the empty array stands in.
Console.WriteLine($"Roles in South: {string.Join(", ", await store.GetUserBranchRolesAsync(userId, south) ?? Array.Empty<string>())}");
Console.WriteLine($"Found by name \"south\": {(await store.FindAsync("south")).Id == south}");

using (services.GetRequiredService<CurrentAuthorityBranch>().Change(south))
{
    var principal = new ClaimsPrincipal(new ClaimsIdentity(new[]
    {
        new Claim(AbpClaimTypes.UserId, userId.ToString()),
        new Claim(ClaimTypes.Role, "Guest")
    }));
    var context = new AbpClaimsPrincipalContributorContext(principal, services);
    await new DynamicBranchClaims().ContributeAsync(context);
    await new BranchAuthorityRoleClaims().ContributeAsync(context);
    foreach (var claim in principal.Claims.Where(c => c.Type != AbpClaimTypes.UserId))
    {
        Console.WriteLine($"Claim {claim.Type}: {claim.Value}");
    }
}
