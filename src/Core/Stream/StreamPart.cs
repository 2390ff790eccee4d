namespace Orchestratus.Core.Stream;

/// <summary>One distinct part of a turn's text: its words, whether it is the turn's first part, and its stable key.</summary>
public sealed record StreamPart(string Text, bool IsFirst, string Key);
