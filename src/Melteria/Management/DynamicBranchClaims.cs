/*
 * On each dynamic claims build, resolves ICurrentAuthorityBranch if it is registered and replaces
 * the first BranchId claim on the first identity with the branch's Id.
 */
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using EvviRel.BranchAuthority.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Claims;

namespace Melteria.Management;

public class DynamicBranchClaims : IAbpDynamicClaimsPrincipalContributor, ITransientDependency
{
  public Task ContributeAsync(AbpClaimsPrincipalContributorContext context)
  {
    if (context.ServiceProvider.GetService<ICurrentAuthorityBranch>() is { } currentAuthorityBranch)
    {
      var identity = context.ClaimsPrincipal.Identities.FirstOrDefault();

      var branchId = currentAuthorityBranch.Id;

      // The role-claims contributor parses this claim as a fallback when the branch is
      // unavailable. A null Id is written as an empty string.
      identity.TryRemoveClaim(identity.FindFirst("BranchId"));

      identity.AddClaim(new Claim("BranchId", branchId.ToString()));
    }

    return Task.CompletedTask;
  }
}
