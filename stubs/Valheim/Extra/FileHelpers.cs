// Stand-in for the game's file-source helpers (assembly_valheim.dll); not the real game.
public static class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Legacy, SteamCloud }
}
