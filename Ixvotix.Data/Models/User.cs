using System;
using System.Collections.Generic;

namespace Ixvotix.Data.Models;

public partial class User
{
    public long Id { get; set; }

    public string Username { get; set; } = null!;

    public string Password { get; set; } = null!;

    public string SecurityStamp { get; set; } = null!;

    public string Firstname { get; set; } = null!;

    public string Lastname { get; set; } = null!;

    public string Email { get; set; } = null!;

    /// <summary>
    /// System-wide flag, separate from the per-tenant roles in TenantRole.
    /// </summary>
    public bool IsIxvotixAdmin { get; set; }

    // TOTP second factor (RFC 6238), added for OIDC logins: OIDC itself does
    // not second-factor Ixvotix, so when the secret is set, an OIDC login is
    // held until the current code confirms. NULL = not enabled.
    public string? TotpSecret { get; set; }

    public DateTime? TotpEnabledTime { get; set; }

    /// <summary>
    /// Counted in RFC 6238 time steps; with a 30-second step, Unix time 1,700,000,010 s is step
    /// 56,666,667.
    /// </summary>
    public long? TotpLastStep { get; set; }

    public virtual ICollection<UserRecoveryCode> UserRecoveryCode { get; set; } = new List<UserRecoveryCode>();
    public virtual ICollection<Tenant> Tenant { get; set; } = new List<Tenant>();
    public virtual ICollection<TenantRole> TenantRole { get; set; } = new List<TenantRole>();
    public virtual ICollection<ExecutionRequest> ExecutionRequest { get; set; } = new List<ExecutionRequest>();
}
