using System;

namespace Ixvotix.Data.Models;

public partial class StorageCredential
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    public string Name { get; set; } = null!;

    /// <summary>
    /// Decides which JSON shape Secret decrypts to, so the two must change together.
    /// </summary>
    public string CredentialType { get; set; } = null!;

    // One JSON object per CredentialType (OAuth app/grant, WebDAV username/
    // password, ...), encrypted with Aes.Protect. Rotating an OAuth
    // app/grant is exactly this column being rewritten in place.
    public string Secret { get; set; } = null!;

    public DateTime ModifiedAt { get; set; }

    public virtual Tenant? IdTenantNavigation { get; set; }
}
