/*
 * Certificate for a list of domains, storing the provider, contact email, PFX bytes, thumbprint,
 * validity window, activation and auto-renew flags, status, log and renewal times.
 */
namespace Ixvotix.Data.Models;

public class Certificate {
  public const string LetsEncrypt = "LetsEncrypt";
  public const string LetsEncryptStaging = "LetsEncryptStaging";
  public const string Custom = "Custom";

  public long Id { get; set; }

  public string Domains { get; set; }

  // One of LetsEncrypt, LetsEncryptStaging, Custom.
  public string Provider { get; set; }

  public string Email { get; set; }

  public byte[] Pfx { get; set; }

  public string Thumbprint { get; set; }

  public DateTime? NotBefore { get; set; }

  public DateTime? NotAfter { get; set; }

  public bool IsActive { get; set; }

  public bool AutoRenew { get; set; }

  public string Status { get; set; }

  public string StatusMessage { get; set; }

  public string Log { get; set; }

  /// <summary>
  /// RenewAfter and LastAttempt are nullable; null means no such time has been recorded.
  /// </summary>
  public DateTime? RenewAfter { get; set; }

  public DateTime? LastAttempt { get; set; }

  public DateTime CreationDate { get; set; }
}
