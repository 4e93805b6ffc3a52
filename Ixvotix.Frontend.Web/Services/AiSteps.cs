namespace Ixvotix.Frontend.Web.Services;

/// <summary>The steps of an AI search that a profile can mark, e.g. as quick.</summary>
[Flags]
internal enum AiSteps
{
    /// <summary>
    /// Each step is its own bit, so a profile can mark several steps at once; None marks none.
    /// </summary>
    None = 0,
    Same = 1,
    Derive = 2,
    Facts = 4,
    Understand = 8
}
