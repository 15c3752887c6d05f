// Stand-in for Volo.Abp.Security and Volo.Abp.Users.Abstractions, which NuGet does not serve here:
// the claim types, the dynamic claims contributor contract and its context, the claims extensions,
// and the current user read from the current principal.
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Claims;

namespace Volo.Abp.Security.Claims
{
    public static class AbpClaimTypes
    {
        public static string UserName { get; } = ClaimTypes.Name;
        public static string UserId { get; } = ClaimTypes.NameIdentifier;
    }

    public interface IAbpDynamicClaimsPrincipalContributor
    {
        Task ContributeAsync(AbpClaimsPrincipalContributorContext context);
    }

    public class AbpClaimsPrincipalContributorContext
    {
        public ClaimsPrincipal ClaimsPrincipal { get; }
        public IServiceProvider ServiceProvider { get; }

        public AbpClaimsPrincipalContributorContext(ClaimsPrincipal claimsPrincipal, IServiceProvider serviceProvider)
        {
            ClaimsPrincipal = claimsPrincipal;
            ServiceProvider = serviceProvider;
        }

        public T GetRequiredService<T>() where T : notnull => ServiceProvider.GetRequiredService<T>();
    }
}

namespace System.Security.Principal
{
    public static class AbpClaimsIdentityExtensions
    {
        public static Guid? FindUserId(this IIdentity identity)
        {
            var value = (identity as ClaimsIdentity)?.FindFirst(AbpClaimTypes.UserId)?.Value;
            return Guid.TryParse(value, out var userId) ? userId : null;
        }

        public static void RemoveAll(this ClaimsIdentity identity, string claimType)
        {
            foreach (var claim in identity.FindAll(claimType).ToList())
            {
                identity.RemoveClaim(claim);
            }
        }
    }
}

namespace Volo.Abp.Users
{
    /// <summary>
    /// This stub's ICurrentUser exposes only UserName; ABP's also offers Id, IsAuthenticated, roles
    /// and more.
    /// </summary>
    public interface ICurrentUser
    {
        string? UserName { get; }
    }

    public class CurrentUser : ICurrentUser, ITransientDependency
    {
        public string? UserName => (Thread.CurrentPrincipal as ClaimsPrincipal)?.FindFirst(AbpClaimTypes.UserName)?.Value;
    }
}
