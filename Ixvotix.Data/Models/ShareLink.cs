using System;

namespace Ixvotix.Data.Models;

// A public, unauthenticated way to download an event: "anyone with the link,
// for N days". Only the hash of the token is stored (like passwords) - a
// leaked database must not hand out working URLs, and a token shown once
// cannot be read back, only revoked. One-click: no password, no login, no
// PIN - the link itself is the credential, so its name promises exactly that.
public partial class ShareLink
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    public long IdEvent { get; set; }

    // 32 random bytes (hex string), hashed with Passwords.Hash
    public byte[] TokenHash { get; set; } = null!;

    public long? IdCreatedBy { get; set; }

    public DateTime CreationDate { get; set; }

    /// <summary>
    /// Example: a 7-day link created at noon expires at noon seven days later.
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Revoking sets this flag rather than removing the row.
    /// </summary>
    public bool IsRevoked { get; set; }
}
