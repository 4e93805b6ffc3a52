/*
 * Routed page that loads the shared event for its URL token through the injected client and tracks
 * whether that request is still running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared.Controls;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

[Route("/share/{Token}")]
public partial class Share : ComponentBase
{
	[Inject] private IIxvotixClient Client { get; set; } = null!;
	[CascadingParameter] private Appearance Look { get; set; } = null!;
	[Parameter] public string Token { get; set; } = "";

	private SharedEvent? shared;
	private bool loading = true;

	protected override async Task OnParametersSetAsync()
	{
		// Runs on each parameter change, so a new token resets the flag and reloads, while shared
		// keeps the previous event until the awaited load returns.
		loading = true;
		shared = await Client.LoadSharedEventAsync(Token);
		loading = false;
	}
}
