/*
 * Holds the constant name of this module's settings group.
 */
namespace EvviRel.BranchAuthorityManagement.Settings;

public static class BranchAuthorityManagementSettings
{
    public const string GroupName = "BranchAuthorityManagement";

}
