/*
 * Decides whether a request may reach first-time setup: it must be HTTPS, and then either come
 * from loopback over a real TLS handshake to a loopback local address, or fall inside a network
 * listed under FirstSetup:AllowedNetworks.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Connections.Features;

namespace Ixvotix.Frontend.Web.Services;

internal sealed class FirstSetupAccess
{
    private readonly IPNetwork[] networks;

    public FirstSetupAccess(IConfiguration configuration)
    {
        // A missing section gives an empty array, so only loopback requests pass; an unparsable
        // entry throws here.
        networks = configuration.GetSection("FirstSetup:AllowedNetworks").Get<string[]>()?.Select(IPNetwork.Parse).ToArray() ?? [];
    }

    public bool Allows(HttpContext context)
    {
        if (context.Request.IsHttps is false || context.Connection.RemoteIpAddress is null)
        {
            return false;
        }

        var address = context.Connection.RemoteIpAddress;
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address))
        {
            if (context.Features.Get<ITlsHandshakeFeature>() is null || context.Connection.LocalIpAddress is not { } local)
            {
                return false;
            }

            var loopback = local.IsIPv4MappedToIPv6 ? local.MapToIPv4() : local;

            return IPAddress.IsLoopback(loopback);
        }

        // Loopback requests never reach here, so listing a loopback range does not bypass the TLS
        // checks.
        return networks.Any(network => network.Contains(address));
    }
}
