/*
 * One user as GetPermissionUsersAsync returns it: id, user name, optional names.
 */
using System;

namespace EvviRel.BranchAuthority.Abstractions;

public class AuthorityBranchPermissionUserDto
{
    public Guid Id { get; set; }
    public string UserName { get; set; } = null!;
    public string? Name { get; set; }
    public string? Surname { get; set; }
}
