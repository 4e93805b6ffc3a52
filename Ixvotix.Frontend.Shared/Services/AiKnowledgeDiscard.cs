/*
 * Holds a model name plus optional expected answer and description counts, each null unless set.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record AiKnowledgeDiscard(string Model, int? ExpectedAnswers = null, int? ExpectedDescriptions = null);
