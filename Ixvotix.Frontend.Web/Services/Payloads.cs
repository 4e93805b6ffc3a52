using System.Security.Claims;

namespace Ixvotix.Frontend.Web.Services;

// The JSON shapes MailOutbox and CertificateWorker store, named as the stored properties.

/// <summary>A queued mail (SystemSetting Mail.Outbox.*).</summary>
internal sealed record MailPayload<TSubject, TBody>(TSubject Subject, TBody Body);

/// <summary>The values of a certificate audit entry.</summary>
internal sealed record AuditArgs<TDomains>(TDomains domains);

/// <summary>SystemLog.MessageData: level, message template and its values.</summary>
internal sealed record AuditRecord<TLevel, TTemplate, TValues>(TLevel Level, TTemplate Template, TValues Values);

/// <summary>The values of a certificate error entry.</summary>
internal sealed record ErrorArgs<TDomains, TError>(TDomains domains, TError error);

/// <summary>The claims of a new sign-in.</summary>
internal sealed class ClaimSequence<T>(IEnumerable<T> items) : List<T>(items) where T : Claim;

/// <summary>The mobile two-factor step: the pending sign-in ticket, and the ticket answered with a code.</summary>
internal sealed record TwoFactorChallenge(string Ticket);

/// <summary>
/// Ticket and Code may both be missing in the request, so callers check both before use.
/// </summary>
internal sealed record TwoFactorAnswer(string? Ticket, string? Code);
