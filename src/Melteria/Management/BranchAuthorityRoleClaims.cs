using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using EvviRel.BranchAuthority.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Claims;

namespace Melteria.Management;

/// <summary>
/// Replaces the identity's role claims with the user's roles in the current branch, falling back to
/// the "BranchId" claim when no branch is available.
/// </summary>
public class BranchAuthorityRoleClaims : IAbpDynamicClaimsPrincipalContributor, ITransientDependency
{
  public async Task ContributeAsync(AbpClaimsPrincipalContributorContext context)
  {
    if (context.ServiceProvider.GetService<ICurrentAuthorityBranch>() is { } currentAuthorityBranch)
    {
      var branchId = currentAuthorityBranch.Id;
      var identity = context.ClaimsPrincipal.Identities.FirstOrDefault();

      if (!currentAuthorityBranch.IsAvailable)
      {
        // Without an available branch, the branch comes from the "BranchId" claim; an unparsable
        // or absent claim leaves the original Id.
        if (Guid.TryParse(identity.Claims.FirstOrDefault(x => x.Type == "BranchId")?.Value, out var claimBranchId))
        {
          branchId = claimBranchId;
        }
      }
      // Without a branch or a user id (a client's token) the role claims stay as they are.
      if (!branchId.HasValue || identity.FindUserId() is null)
      {
        return;
      }


      var branchAuthorityStore = context.GetRequiredService<IBranchAuthorityStore>();
      var roles = await branchAuthorityStore.GetUserBranchRolesAsync(identity.FindUserId().Value, branchId.Value);


      // A branch administrator in the empty branch with no branch roles returns here, keeping the
      // existing role claims.
      if (branchId == Guid.Empty)
      {
        if (BranchAuthorityAdmin.IsAdmin(identity?.FindFirst(AbpClaimTypes.UserName)?.Value))
        {
          if (roles is null || roles.Length == 0)
          {
            return;
          }
        }
      }

      // All role claims are cleared first, so only branch roles remain.
      identity.RemoveAll(ClaimTypes.Role);

      // Distinct keeps duplicate roles from adding repeated claims. A user with no entry for the
      // branch gets no role claims.
      foreach (var role in roles?.Distinct() ?? Enumerable.Empty<string>())
      {
        identity.AddClaim(new Claim(ClaimTypes.Role, role));
      }

    }

  }
}
