/*
 * One capability of an engine: kind, name, version and whether it is available, with a link back
 * to the engine.
 */
namespace Ixvotix.Data.Models;

public class ExecutionEngineCapability {
  public long Id { get; set; }

  public long IdExecutionEngine { get; set; }

  public string Kind { get; set; }

  public string Name { get; set; }

  public string Version { get; set; }

  public bool Available { get; set; }

  public virtual ExecutionEngine ExecutionEngine { get; set; }
}
