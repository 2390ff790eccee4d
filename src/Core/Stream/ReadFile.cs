namespace Orchestratus.Core.Stream;

/// <summary>One file of a batched read: the path it names and, when the call carried a line range, the lines it asked for.</summary>
public sealed record ReadFile(string Path, int? Start, int? End)
{
    /// <summary>The file's own name, the way its title is written down.</summary>
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>The file and the lines it asked for, written the way the body writes its own list down: file (lines 30-120);</summary>
    public string Label => Start is { } start && End is { } end ? $"{Name} (lines {start}-{end});" : Start is { } first ? $"{Name} (from line {first});" : End is { } last ? $"{Name} (to line {last});" : Name + ";";
}
