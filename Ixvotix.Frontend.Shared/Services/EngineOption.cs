/*
 * Holds the engines a user can pick and the adapters, providers and MediaPipe flag an engine
 * reports.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record EngineOption(long Id, string Name, bool Online);

public record EngineSupport(
	bool Known,
	IReadOnlyList<string> Adapters,
	IReadOnlyList<string> Providers,
	bool MediaPipe)
{
	public static EngineSupport Unknown { get; } = new(false, [], [], false);

	/// <summary>
	/// When support is unknown, every adapter passes; otherwise the name must appear in Adapters.
	/// </summary>
	public bool SupportsAdapter(string adapter) => !Known || Adapters.Contains(adapter);
}
