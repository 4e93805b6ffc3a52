/*
 * Pairs a model name with its answer and description counts.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record AiKnowledgeModel(string Model, int Answers, int Descriptions);
