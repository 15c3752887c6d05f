using System;

namespace EvviRel.BranchAuthority.Abstractions;
/// <summary>
/// One branch assignment asked for a user. ApplyToAllBranches gives this entry's roles to every
/// branch that the arguments do not list.
/// </summary>
public class UserAuthorityBranchConfigurationArgs
{
    public Guid AuthorityBranchId { get; set; }
    public string[] Roles { get; set; } = Array.Empty<string>();
    public bool IsDefault { get; set; }
    public bool ApplyToAllBranches { get; set; }
}
