/*
 * A branch as the store returns it; tests show NormalizedName is Name upper-cased.
 */
using System;

namespace EvviRel.BranchAuthority.Abstractions;

public class BranchAuthorityConfiguration
{
    public Guid Id { get; set; }
    public string NormalizedName { get; set; } = null!;
    public string Name { get; set; } = null!;
    public bool IsActive { get; set; }
}
