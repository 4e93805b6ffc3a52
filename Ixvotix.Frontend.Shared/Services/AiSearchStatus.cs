using System;
using System.Collections.Generic;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// One query's state.
/// </summary>
public record AiSearchStatus(string Id, string State, string Code, int Checked, int Candidates,
                             IReadOnlyList<MediaItemMatch> Matches, bool GpsEnabled,
                             string? Description = null, long? FindingId = null,
                             int Known = 0, int Derived = 0, int Looked = 0,
                             DateTime? Started = null)
{
  /// <summary>An opinion only: there were no results, and the overlay has to show why.</summary>
  public string? Description { get; init; } = Description;

  /// <summary>The saved finding's ID, once the opinion has been written.</summary>
  public long? FindingId { get; init; } = FindingId;

  /// <summary>Answers the knowledge base gave back.</summary>
  public int Known { get; init; } = Known;

  /// <summary>Answers given by assumption or by pairing a tag back to its predecessor.</summary>
  public int Derived { get; init; } = Derived;

  /// <summary>Answers that used the knowledge base or an imported reference, and said so.</summary>
  public int Looked { get; init; } = Looked;

  /// <summary>When this moved to a state the user is waiting on.</summary>
  public DateTime? Started { get; init; } = Started;

  /// <summary>True while the assistant is still working it out — <see cref="State"/> is "Understanding",
  /// "Candidates" or "Checking".</summary>
  public bool Running => State is "Understanding" or "Candidates" or "Checking";
}
