/*
 * Represents a named, tenant-owned branch that can be switched between active and inactive. The
 * constructor validates the name, builds an invariant-uppercase normalized name when none is
 * supplied, and starts the branch active. The mutators are protected internal, so changes come
 * from code in the same assembly, such as the branch manager.
 */
using System;
using Volo.Abp;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace EvviRel.BranchAuthorityManagement.BranchAuthority;

public class AuthorityBranch : FullAuditedAggregateRoot<Guid>, IHasEntityVersion, IMultiTenant
{
    public virtual string Name { get; protected set; } = null!;
    public virtual string NormalizedName { get; protected set; } = null!;
    public virtual int EntityVersion { get; protected set; }
    public virtual bool IsActive { get; protected set; }

    protected internal AuthorityBranch(Guid id, string name, string? normalizedName = null, Guid? tenantId = null) : base(id)
    {
        SetName(name);
        // A null or whitespace normalizedName falls back to the uppercased name, so a branch named
        // "North" gets "NORTH".
        SetNormalizedName(normalizedName.IsNullOrWhiteSpace() ? name.ToUpperInvariant() : normalizedName!);
        Activate();
        TenantId = tenantId;
    }

    protected internal virtual void SetName(string name)
    {
        // ABP's Check throws when the name is null, empty or whitespace, so an invalid name never
        // reaches the property.
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
    }

    protected internal virtual void SetNormalizedName(string normalizedName)
    {
        // Unlike SetName, this does no validation and stores whatever it is given.
        NormalizedName = normalizedName;
    }

    protected internal virtual void Activate()
    {
        IsActive = true;
    }

    protected internal virtual void DeActivate()
    {
        IsActive = false;
    }


    public Guid? TenantId { get; set; }

    /// <summary>
    /// Protected parameterless constructor that skips all validation, leaving Name and
    /// NormalizedName null and IsActive false.
    /// </summary>
    protected AuthorityBranch() { }
}
