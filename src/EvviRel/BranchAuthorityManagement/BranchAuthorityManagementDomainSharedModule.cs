/*
 * An empty ABP module that adds no services or configuration.
 */
using Volo.Abp.Modularity;

namespace EvviRel.BranchAuthorityManagement
{
  public class BranchAuthorityManagementDomainSharedModule : AbpModule
  {
  }
}
