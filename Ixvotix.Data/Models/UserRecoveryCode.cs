using System;

namespace Ixvotix.Data.Models;

// Single-use recovery code for the TOTP second factor: hashed like passwords,
// marked used when spent, codes of the same user removed as a new batch is set.
public partial class UserRecoveryCode
{
    public long Id { get; set; }

    public long IdUser { get; set; }

    public string CodeHash { get; set; } = null!;

    /// <summary>
    /// Null means unspent; once set, the code has been used up.
    /// </summary>
    public DateTime? UsedTime { get; set; }

    public virtual User IdUserNavigation { get; set; } = null!;
}
