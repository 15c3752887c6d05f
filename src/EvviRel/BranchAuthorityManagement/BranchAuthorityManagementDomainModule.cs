/*
 * Declares an ABP domain module with no body of its own. Its DependsOn list makes ABP load the
 * DDD, distributed locking abstractions, identity, permission management and shared modules first.
 */
using Volo.Abp.Domain;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;
using Volo.Abp.PermissionManagement;

namespace EvviRel.BranchAuthorityManagement
{
  [DependsOn(
      typeof(AbpDddDomainModule),
      typeof(AbpDistributedLockingAbstractionsModule),
      typeof(AbpIdentityDomainModule),
      typeof(AbpPermissionManagementDomainModule),
      typeof(BranchAuthorityManagementDomainSharedModule)
  )]
  public class BranchAuthorityManagementDomainModule : AbpModule
  {
  }
}
