/*
 * Declares the branch-authority domain operations implemented by BranchAuthorityManager. Through
 * ABP's ITransientDependency marker, each resolution of this interface produces a new instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvviRel.BranchAuthority.Abstractions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Services;

namespace EvviRel.BranchAuthorityManagement.BranchAuthority;
public interface IBranchAuthorityManager : IDomainService, ITransientDependency
{
    Task<UserBranchAuthorities> GetUserBranchAuthoritiesAsync(Guid userId);
    Task CreateUserBranchAuthoritiesAsync(Guid userId, List<UserAuthorityBranchConfigurationArgs> userAuthorityBranchConfigurations);
    Task CreateAuthorityBranchAsync(Guid id, string name, Guid? tenantId);
    Task UpdateAuthorityBranchAsync(Guid id, string name, bool isActive, Guid? tenantId);
    Task<bool> IsDefaultBranchAsync(Guid branchId);
}
