// Stand-in for Volo.Abp.DistributedLocking.Abstractions, which NuGet does not serve here: an
// in-process lock per name that is refused (null) while another holder has that name.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.DistributedLocking;

public interface IAbpDistributedLock
{
    Task<IAsyncDisposable?> TryAcquireAsync(string name);
}

public class LocalAbpDistributedLock : IAbpDistributedLock, ISingletonDependency
{
    private readonly ConcurrentDictionary<string, bool> _heldNames = new();

    public Task<IAsyncDisposable?> TryAcquireAsync(string name)
    {
        if (!_heldNames.TryAdd(name, true))
        {
            return Task.FromResult<IAsyncDisposable?>(null);
        }
        return Task.FromResult<IAsyncDisposable?>(new AsyncDisposeFunc(() =>
        {
            _heldNames.TryRemove(name, out _);
            return Task.CompletedTask;
        }));
    }
}

public class AbpDistributedLockingAbstractionsModule : AbpModule
{
}
