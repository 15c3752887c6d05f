// Stand-in for Volo.Abp.Identity.Domain and Volo.Abp.PermissionManagement.Domain, which NuGet does
// not serve here: the users, roles and permission grants that the store reads, and the modules.
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Modularity;

namespace Volo.Abp.Identity
{
    public class IdentityUser : FullAuditedAggregateRoot<Guid>
    {
        public string UserName { get; }
        public string NormalizedUserName { get; }
        public string? Name { get; set; }
        public string? Surname { get; set; }
        public bool IsActive { get; set; } = true;
        public List<IdentityUserRole> Roles { get; } = new();

        public IdentityUser(Guid id, string userName) : base(id)
        {
            UserName = userName;
            NormalizedUserName = userName.ToUpperInvariant();
        }
    }

    public record IdentityUserRole(Guid RoleId);

    /// <summary>
    /// This stub keeps only the upper-cased name and has no Name property or tenant id, unlike
    /// ABP's IdentityRole.
    /// </summary>
    public class IdentityRole : FullAuditedAggregateRoot<Guid>
    {
        public string NormalizedName { get; }

        public IdentityRole(Guid id, string name) : base(id)
        {
            NormalizedName = name.ToUpperInvariant();
        }
    }

    public class AbpIdentityDomainModule : AbpModule
    {
    }
}

namespace Volo.Abp.PermissionManagement
{
    public class PermissionGrant : FullAuditedAggregateRoot<Guid>
    {
        public string Name { get; }
        public string ProviderName { get; }
        public string ProviderKey { get; }

        public PermissionGrant(Guid id, string name, string providerName, string providerKey) : base(id)
        {
            Name = name;
            ProviderName = providerName;
            ProviderKey = providerKey;
        }
    }

    public class AbpPermissionManagementDomainModule : AbpModule
    {
    }
}
