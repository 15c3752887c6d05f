/*
 * Holds the module's connection string name plus a settable table prefix and schema, with the
 * schema null by default.
 */
namespace EvviRel.BranchAuthorityManagement
{
  public static class BranchAuthorityManagementDbProperties
  {
    public const string ConnectionStringName = "BranchAuthorityManagement";

    public static string DbTablePrefix { get; set; } = "BranchAuthorityManagement";

    public static string DbSchema { get; set; } = null;
  }
}
