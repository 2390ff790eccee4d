namespace Orchestratus.Core.Stream;

/// <summary>A turn part's text that arrived as a live partial chunk, not as the completed message: still being grown.</summary>
public sealed record GrownChunk(string Id, string Text, long? Ts);
