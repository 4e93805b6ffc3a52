/*
 * Entity row for an invitation into one tenant with a given role, holding a token hash, an expiry
 * time and who used it.
 */
using System;

namespace Ixvotix.Data.Models;

public partial class Invitation
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    public string Role { get; set; } = null!;

    public byte[] TokenHash { get; set; } = null!;

    public long? IdCreatedBy { get; set; }

    public DateTime CreationDate { get; set; }

    public DateTime ExpiresAt { get; set; }

    public DateTime? UsedAt { get; set; }

    public long? IdUsedBy { get; set; }
}
