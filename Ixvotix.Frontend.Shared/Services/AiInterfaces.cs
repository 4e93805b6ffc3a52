using System.Collections.Generic;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// The kinds of AI interface.
/// </summary>
public static class AiInterfaces
{
  /// <summary>Ollama.</summary>
  public const string Ollama = "Ollama";

  /// <summary>vLLM, which speaks the OpenAI-compatible API.</summary>
  public const string Vllm = "vLLM";

  /// <summary>llama.cpp's server, an OpenAI-compatible interface the same as vLLM's.</summary>
  public const string LlamaCpp = "LlamaCpp";

  /// <summary>Whisper, spoken.</summary>
  public const string Whisper = "Whisper";

  /// <summary>
  /// Whether a kind can look at the photos at all. Whisper cannot — it takes audio.
  /// </summary>
  public static bool Sees(string kind)
    => kind != Whisper;

  /// <summary>The kinds offered when adding an interface, in the order the selector lists them.</summary>
  public static readonly IReadOnlyList<string> All = [Ollama, Vllm, LlamaCpp, Whisper];
}
