// Stand-in for Volo.Abp.Uow, which NuGet does not serve here: an ambient unit of work that runs
// its completion handlers when it completes. Current is null outside one.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Uow;

public interface IUnitOfWork : IDisposable
{
    void OnCompleted(Func<Task> handler);
    Task CompleteAsync();
}

public interface IUnitOfWorkManager
{
    IUnitOfWork? Current { get; }
    IUnitOfWork Begin();
}

public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
{
    private readonly AsyncLocal<IUnitOfWork?> _current = new();

    public IUnitOfWork? Current => _current.Value;

    public IUnitOfWork Begin()
    {
        var outer = _current.Value;
        var unitOfWork = new UnitOfWork(() => _current.Value = outer);
        _current.Value = unitOfWork;
        return unitOfWork;
    }
}

public class UnitOfWork : IUnitOfWork
{
    private readonly List<Func<Task>> _completedHandlers = new();
    private readonly Action _onDisposed;

    public UnitOfWork(Action onDisposed)
    {
        _onDisposed = onDisposed;
    }

    public void OnCompleted(Func<Task> handler) => _completedHandlers.Add(handler);

    public async Task CompleteAsync()
    {
        foreach (var handler in _completedHandlers)
        {
            await handler();
        }
    }

    public void Dispose() => _onDisposed();
}
