using System.Security.Claims;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Pending defaults to null, so outcomes that owe no second factor can omit it.
/// </summary>
internal sealed record LoginOutcome(ClaimsPrincipal? Principal, bool Locked, PendingSignIn? Pending = null);

/// <summary>
/// The first factor has succeeded; the second is still owed. Carried across
/// requests together with the account's stamp, so a second factor can only
/// complete the sign-in it was asked for.
/// </summary>
internal sealed record PendingSignIn(long User, string Username, string Stamp, DateTime TwoFactorSince);
