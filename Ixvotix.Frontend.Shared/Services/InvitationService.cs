/*
 * Defines immutable records for an invitation acceptance with account details and for a share
 * link's lifetime.
 */
using System.Text.Json;

namespace Ixvotix.Frontend.Shared.Services;

public record InvitationAccept(string Username, string Firstname, string Lastname, string Password);

public record ShareLinkItem(long Id, long EventId, DateTime Created, DateTime Expires, bool Revoked);
