namespace Ixvotix.Frontend.Shared.Services;

public record ActivityJob(long Id, string Path, int Status, DateTime Changed, string? Engine = null);
