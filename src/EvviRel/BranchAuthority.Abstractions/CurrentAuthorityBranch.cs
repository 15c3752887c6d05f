using System;
using System.Threading;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace EvviRel.BranchAuthority.Abstractions;
/// <summary>
/// Holds the branch for the current async flow. A host sets it for a scope with Change.
/// </summary>
public class CurrentAuthorityBranch : ICurrentAuthorityBranch, ITransientDependency
{
    private static readonly AsyncLocal<Guid?> CurrentId = new();

    public Guid? Id => CurrentId.Value;
    public bool IsAvailable => Id.HasValue;

    /// <summary>
    /// Sets the branch until the returned value is disposed, which puts the previous one back.
    /// </summary>
    public IDisposable Change(Guid? id)
    {
        var parentId = CurrentId.Value;
        CurrentId.Value = id;
        return new DisposeAction(() => CurrentId.Value = parentId);
    }
}
