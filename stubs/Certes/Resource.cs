// A stand-in for the Certes ACME client library, written here: the ACME resources (RFC 8555 §7.1, RFC 9773).
namespace Certes.Acme.Resource;

public enum AuthorizationStatus { Pending, Valid, Invalid, Revoked, Deactivated, Expired }

public enum ChallengeStatus { Pending, Processing, Valid, Invalid }

public enum OrderStatus { Pending, Ready, Processing, Valid, Invalid }

public class Identifier
{
    public string Type { get; set; }

    public string Value { get; set; }
}

public class AcmeError
{
    public string Type { get; set; }

    public string Detail { get; set; }

    public override string ToString() => Detail ?? Type;
}

public class Account
{
    /// <summary>
    /// Status is a plain string here, while Certes types it as the AccountStatus enum.
    /// </summary>
    public string Status { get; set; }

    public IList<string> Contact { get; set; }
}

public class Order
{
    public OrderStatus? Status { get; set; }

    public AcmeError Error { get; set; }

    public IList<Uri> Authorizations { get; set; }

    public Uri Finalize { get; set; }

    public Uri Certificate { get; set; }
}

public class Authorization
{
    public Identifier Identifier { get; set; }

    public AuthorizationStatus? Status { get; set; }

    public IList<Challenge> Challenges { get; set; }
}

public class Challenge
{
    public string Type { get; set; }

    public Uri Url { get; set; }

    public string Token { get; set; }

    public ChallengeStatus? Status { get; set; }

    public AcmeError Error { get; set; }
}

public class RenewalInfo
{
    public SuggestedWindow SuggestedWindow { get; set; }
}

public class SuggestedWindow
{
    public DateTimeOffset Start { get; set; }

    public DateTimeOffset End { get; set; }
}
