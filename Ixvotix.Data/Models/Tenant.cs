/*
 * Root row of one tenant, holding its owner, name, description and creation date, plus an optional
 * one-to-one Config and collections for its events, jobs, people, media, output folder presence,
 * tags, rule sets, credentials, executions, requests and roles, so code can navigate from the
 * tenant to its data.
 */
using System;
using System.Collections.Generic;

namespace Ixvotix.Data.Models;

public partial class Tenant
{
    public long Id { get; set; }

    /// <summary>
    /// Id of the owning user behind OwnerNavigation; it is nullable, so a tenant can exist without
    /// an owner.
    /// </summary>
    public long? Owner { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public DateTime CreationDate { get; set; }

    public virtual Config? Config { get; set; }

    public virtual ICollection<Event> Event { get; set; } = new List<Event>();

    /// <summary>
    /// Every collection starts as an empty list, so code can add to it on a new tenant without a
    /// null check.
    /// </summary>
    public virtual ICollection<Job> Job { get; set; } = new List<Job>();

    public virtual ICollection<Person> Person { get; set; } = new List<Person>();

    public virtual ICollection<PersonMediaItem> PersonMediaItem { get; set; } = new List<PersonMediaItem>();

    public virtual ICollection<MediaItem> MediaItem { get; set; } = new List<MediaItem>();

    public virtual ICollection<MediaItemBaseOutputFolder> MediaItemBaseOutputFolder { get; set; } = new List<MediaItemBaseOutputFolder>();

    public virtual ICollection<MediaItemTag> MediaItemTag { get; set; } = new List<MediaItemTag>();

    public virtual User? OwnerNavigation { get; set; }

    public virtual ICollection<RuleSet> RuleSet { get; set; } = new List<RuleSet>();

    public virtual ICollection<RuleSetTag> RuleSetTag { get; set; } = new List<RuleSetTag>();

    public virtual ICollection<StorageCredential> StorageCredential { get; set; } = new List<StorageCredential>();

    public virtual ICollection<Execution> Execution { get; set; } = new List<Execution>();

    public virtual ICollection<ExecutionRequest> ExecutionRequest { get; set; } = new List<ExecutionRequest>();

    /// <summary>
    /// Each TenantRole row gives one user a role in this tenant; the allowed values are the
    /// constants on TenantRole.
    /// </summary>
    public virtual ICollection<TenantRole> TenantRole { get; set; } = new List<TenantRole>();

    public virtual ICollection<Tag> Tag { get; set; } = new List<Tag>();
    public virtual ICollection<AiServerTenant> AiServerTenant { get; set; } = new List<AiServerTenant>();
}
