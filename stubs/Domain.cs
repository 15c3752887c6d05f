// Stand-in for Volo.Abp.Ddd.Domain (with the parts of Volo.Abp.Auditing.Contracts and
// Volo.Abp.MultiTenancy that the domain classes use), which NuGet does not serve here: entities,
// value objects, an in-memory repository, domain services, the async queryable executer, the
// current tenant and AbpDddDomainModule.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Linq;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Auditing
{
    public interface IHasEntityVersion
    {
        int EntityVersion { get; }
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }

    public interface ICurrentTenant
    {
        Guid? Id { get; }
        IDisposable Change(Guid? id);
    }

    public class CurrentTenant : ICurrentTenant, ITransientDependency
    {
        private static readonly AsyncLocal<Guid?> CurrentId = new();

        public Guid? Id => CurrentId.Value;

        public IDisposable Change(Guid? id)
        {
            var parentId = CurrentId.Value;
            CurrentId.Value = id;
            return new DisposeAction(() => CurrentId.Value = parentId);
        }
    }
}

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity<TKey>
    {
        TKey Id { get; }
    }

    namespace Auditing
    {
        /// <summary>
        /// Unlike ABP's class, this stub carries only Id, with no audit times, soft-delete flag,
        /// extra properties or concurrency stamp.
        /// </summary>
        public abstract class FullAuditedAggregateRoot<TKey> : IEntity<TKey>
        {
            public virtual TKey Id { get; protected set; } = default!;

            protected FullAuditedAggregateRoot() { }

            protected FullAuditedAggregateRoot(TKey id)
            {
                Id = id;
            }
        }
    }
}

namespace Volo.Abp.Domain.Values
{
    public abstract class ValueObject
    {
        protected abstract IEnumerable<object> GetAtomicValues();
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        Task<TEntity> InsertAsync(TEntity entity);
        Task<TEntity> UpdateAsync(TEntity entity);
        Task<TEntity?> FindAsync(TKey id);
        Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate);
        Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate);
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<List<TEntity>> GetListAsync(bool includeDetails = false);
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate);
    }

    /// <summary>
    /// One store per entity type. Entities are kept by reference, so a changed aggregate stays
    /// changed, as a unit of work's change tracking would keep it.
    /// </summary>
    public class InMemoryRepository<TEntity, TKey> : IRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        private readonly List<TEntity> _entities = new();

        public Task<TEntity> InsertAsync(TEntity entity)
        {
            lock (_entities)
            {
                _entities.Add(entity);
            }
            return Task.FromResult(entity);
        }

        /// <summary>
        /// UpdateAsync writes nothing here and just returns the entity, whereas ABP's repositories
        /// hand the change to the database.
        /// </summary>
        public Task<TEntity> UpdateAsync(TEntity entity) => Task.FromResult(entity);

        public Task<TEntity?> FindAsync(TKey id) => FindAsync(e => EqualityComparer<TKey>.Default.Equals(e.Id, id));

        public async Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate) => (await GetQueryableAsync()).SingleOrDefault(predicate);

        public async Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate) => (await GetQueryableAsync()).FirstOrDefault(predicate);

        public Task<IQueryable<TEntity>> GetQueryableAsync()
        {
            lock (_entities)
            {
                // Each query runs over a copy of the list taken under the lock, so it sees the
                // entities present at that moment; ABP's queryable becomes a database query
                // instead.
                return Task.FromResult(_entities.ToList().AsQueryable());
            }
        }

        /// <summary>
        /// includeDetails is ignored in this stub, unlike ABP, where it loads related details.
        /// </summary>
        public async Task<List<TEntity>> GetListAsync(bool includeDetails = false) => (await GetQueryableAsync()).ToList();

        public async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate) => (await GetQueryableAsync()).Where(predicate).ToList();
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable);
    }

    public class AsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
    {
        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable) => Task.FromResult(queryable.ToList());
    }
}

namespace Volo.Abp.Domain.Services
{
    public interface IDomainService : ITransientDependency
    {
    }

    public abstract class DomainService : IDomainService
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();

        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
    }
}

namespace Volo.Abp.Domain
{
    public class AbpDddDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // The conventional registration skips generic classes.
            context.Services.AddSingleton(typeof(IRepository<,>), typeof(InMemoryRepository<,>));
            context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(InMemoryDistributedCache<>));
        }

        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            // ABP sets DomainService.LazyServiceProvider by Autofac's property injection, which is
            // absent here, so each domain service is created by a factory that sets it.
            var services = context.Services;
            for (var i = 0; i < services.Count; i++)
            {
                var descriptor = services[i];
                if (descriptor.IsKeyedService || descriptor.ImplementationType is not { } type || !typeof(DomainService).IsAssignableFrom(type))
                {
                    continue;
                }
                services[i] = new ServiceDescriptor(descriptor.ServiceType, provider =>
                {
                    var service = (DomainService)ActivatorUtilities.CreateInstance(provider, type);
                    service.LazyServiceProvider = provider.GetRequiredService<IAbpLazyServiceProvider>();
                    return service;
                }, descriptor.Lifetime);
            }
        }
    }
}
