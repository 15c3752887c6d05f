/*
 * An aggregate holding one user's branch configurations, exposed read-only while the private list
 * is changed only through protected internal methods. The manager finds it by UserId and replaces
 * the whole list when assigning branches. The single-item add appends without checking for
 * duplicates.
 */
using System;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities.Auditing;

namespace EvviRel.BranchAuthorityManagement.BranchAuthority;
public class UserBranchAuthorities : FullAuditedAggregateRoot<Guid>, IHasEntityVersion
{
    public int EntityVersion { get; protected set; }
    public Guid UserId { get; protected set; }
    /// <summary>
    /// Exposes the backing list itself, so readers see later changes.
    /// </summary>
    public IReadOnlyList<UserAuthorityBranchConfiguration> UserAuthorityBranchConfigurations => userAuthorityBranchConfigurations;
    private List<UserAuthorityBranchConfiguration> userAuthorityBranchConfigurations { get; set; } = new List<UserAuthorityBranchConfiguration>();
    protected internal void AddUserAuthorityBranchConfigurations(UserAuthorityBranchConfiguration userAuthorityBranchConfiguration)
    {
        userAuthorityBranchConfigurations.Add(userAuthorityBranchConfiguration);
    }
    protected internal void AddManyUserAuthorityBranchConfigurations(List<UserAuthorityBranchConfiguration> userAuthorityBranchConfigurationList)
    {
        // Clearing first makes this a replacement rather than an append, and an empty input leaves
        // the user with no branches.
        userAuthorityBranchConfigurations.Clear();
        userAuthorityBranchConfigurations.AddRange(userAuthorityBranchConfigurationList);
    }

    protected UserBranchAuthorities() { }

    public UserBranchAuthorities(Guid id, Guid userId) : base(id)
    {
        UserId = userId;
    }
    public UserBranchAuthorities(Guid id, Guid userId, List<UserAuthorityBranchConfiguration> userAuthorityBranchConfigurations) : base(id)
    {
        UserId = userId;
        // Stores the caller's list instance, so later changes the caller makes to that list also
        // appear here.
        this.userAuthorityBranchConfigurations = userAuthorityBranchConfigurations;
    }
}
