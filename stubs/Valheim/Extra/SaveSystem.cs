// Stand-in for the game's save-system session flags (assembly_valheim.dll); not the real game.
[Flags]
public enum SaveSystemSessionFlags { None = 0, RunningImports = 1 }

public static class SaveSystem
{
    public static SaveSystemSessionFlags s_sessionFlags;

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_sessionFlags & flag) != 0;
}
