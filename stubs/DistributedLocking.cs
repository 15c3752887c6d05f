// Stand-in for Volo.Abp.DistributedLocking.Abstractions, which NuGet does not serve here: an
// in-process lock per name that waits up to the timeout and is refused (null) while another holder
// keeps that name longer.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.DistributedLocking;

public interface IAbpDistributedLock
{
    Task<IAsyncDisposable?> TryAcquireAsync(string name, TimeSpan timeout = default);
}

public class LocalAbpDistributedLock : IAbpDistributedLock, ISingletonDependency
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public async Task<IAsyncDisposable?> TryAcquireAsync(string name, TimeSpan timeout = default)
    {
        var semaphore = _locks.GetOrAdd(name, _ => new SemaphoreSlim(1, 1));
        if (!await semaphore.WaitAsync(timeout))
        {
            return null;
        }
        return new AsyncDisposeFunc(() =>
        {
            semaphore.Release();
            return Task.CompletedTask;
        });
    }
}

public class AbpDistributedLockingAbstractionsModule : AbpModule
{
}
