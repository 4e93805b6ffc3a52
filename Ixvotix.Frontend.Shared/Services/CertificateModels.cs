/*
 * Immutable records that carry certificate data: stored certificates, a request for new ones, an
 * uploaded certificate file, and a check request whose result holds one item per domain.
 */
namespace Ixvotix.Frontend.Shared.Services;

// --- Certificates ---
public record CertificateItem(
    long Id, IReadOnlyList<string> Domains, string Provider, string Email,
    string Status, string StatusMessage, DateTime? NotBefore, DateTime? NotAfter,
    bool IsActive, bool AutoRenew, DateTime? RenewAfter, DateTime? LastAttempt,
    string Log, bool Running
);

/// <summary>
/// Domains is a single string here, unlike the list in CertificateItem, and these records do
/// nothing to split it.
/// </summary>
public record CertificateRequestInput(string Domains, string Email, bool AcceptTerms, bool Staging);
public record CertificateUpload(string FileName, string Data, string Password, string KeyPem);
public record CertificateCheck(IReadOnlyList<CertificateCheckItem> Items);
public record CertificateCheckItem(string Domain, IReadOnlyList<string> Addresses, string Result, string Detail);
public record CertificateCheckRequest(string Domains);
