using System;

namespace EvviRel.BranchAuthority.Abstractions;
/// <summary>
/// The branch that the current call runs in, if any.
/// </summary>
public interface ICurrentAuthorityBranch
{
    Guid? Id { get; }
    bool IsAvailable { get; }
}
