namespace EvviRel.BranchAuthority.Abstractions;

public static class BranchAuthorityAdmin
{
    /// <summary>
    /// True for the administrator's user name, "admin".
    /// </summary>
    public static bool IsAdmin(string? userName)
    {
        return userName == "admin";
    }
}
