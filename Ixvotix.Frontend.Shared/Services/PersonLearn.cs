/*
 * Name and display name, plus an optional person id that stays null when omitted.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record PersonLearn(string Name, string DisplayName, long? PersonId = null);
