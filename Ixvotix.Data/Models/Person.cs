using System.Collections.Generic;

namespace Ixvotix.Data.Models;

// A person in the collection. Created by clustering (DisplayName = "Person 1"...)
// or renamed by the user; merging moves a person's faces onto another row.
public partial class Person
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    // Shown in the UI; the user renames it ("Mom", "Dad2", ...)
    public string DisplayName { get; set; } = null!;

    // The filename base for the person's profile images. "Name_Nr-Cluster.jpg"
    // when a name is set, "Nr-Cluster.jpg" otherwise. NULL until the name is
    // first assigned (the rename stamps it then).
    public string? Name { get; set; }

    // Mean of the person's assigned face vectors, refreshed on every
    // (re)cluster; the cross-tenant global assign runs on these, a session's
    // match is the smallest cosine distance of any of its vectors to any of a
    // person's. 512 LE floats.
    public byte[]? FaceVector { get; set; }

    /// <summary>
    /// Every item this person is linked to, detected or not.
    /// </summary>
    public virtual ICollection<PersonMediaItem> PersonMediaItem { get; set; } = new List<PersonMediaItem>();
    public virtual Tenant? IdTenantNavigation { get; set; }
}

// Which people appear in a media item. Not necessarily a face on disk -
// someone can be known to appear without being detected (yet).
public partial class PersonMediaItem
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    public long IdMediaItem { get; set; }

    public long IdPerson { get; set; }

    public virtual MediaItem? MediaItem { get; set; }

    public virtual Tenant? IdTenantNavigation { get; set; }

    public virtual Person? Person { get; set; }
}
