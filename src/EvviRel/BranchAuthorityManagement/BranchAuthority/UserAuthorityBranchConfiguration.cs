/*
 * A value object pairing a branch ID with the roles granted on that branch and a flag saying
 * whether it is the user's default branch. Equality is built from the three values yielded by
 * GetAtomicValues.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace EvviRel.BranchAuthorityManagement.BranchAuthority;
public class UserAuthorityBranchConfiguration : ValueObject
{
    public Guid AuthorityBranchId { get; protected set; }
    public string[] Roles { get; protected set; }
    public bool IsDefault { get; protected set; }

    public UserAuthorityBranchConfiguration(Guid authorityBranchId, string[] roles, bool isDefault)
    {
        AuthorityBranchId = authorityBranchId;
        Roles = roles;
        IsDefault = isDefault;
    }

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return AuthorityBranchId;
        yield return Roles;
        yield return IsDefault;
    }
}
