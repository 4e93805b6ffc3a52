/*
 * Carries one on/off flag as an immutable record with value-based equality.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record CertificateAutoRenew(bool Enabled);
