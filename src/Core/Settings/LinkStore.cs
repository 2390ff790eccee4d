namespace Orchestratus.Core.Settings;

/// <summary>Была ли поднята связь со второй машиной при прошлой работе, файл link.json.</summary>
public static class LinkStore
{
    private static string FilePath => JsonFile.PathOf("ORCHESTRATUS_LINK_FILE", "link.json");

    public static bool ClientWasConnected => JsonFile.Read<LinkFile>(FilePath)?.ClientWasConnected == true;

    public static void SetClient(bool connected) => JsonFile.Write(FilePath, new LinkFile { ClientWasConnected = connected });

    private sealed class LinkFile
    {
        public bool ClientWasConnected { get; set; }
    }
}
