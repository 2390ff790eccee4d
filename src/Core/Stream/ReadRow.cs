namespace Orchestratus.Core.Stream;

/// <summary>One file's line of a batched read's body: its own label on the left, the result information on the last file's line.</summary>
public sealed record ReadRow(string Label, string Path, string Tail, string Fail);
