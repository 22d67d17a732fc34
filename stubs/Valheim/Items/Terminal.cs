// Stand-in for the game's console and chat (assembly_valheim.dll); not the real game.
using UnityEngine;

public class ConsoleEventArgs
{
    public string[] Args;
    public string FullLine;
    public Terminal Context;

    public ConsoleEventArgs(string line, Terminal context)
    {
        FullLine = line;
        Context = context;
        Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    public int Length => Args.Length;
    public string this[int i] => Args[i];
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    public List<string> m_chatBuffer = new();
    public int m_maxVisibleBufferLength = 96;
    public RectTransform m_chatWindow;

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxVisibleBufferLength) m_chatBuffer.RemoveAt(0);
    }

    /// <summary>
    /// The stub ignores skipAllowedCheck and never reads IsCheat, so a cheat command runs like any
    /// other; the game refuses cheat commands unless cheats are enabled.
    /// </summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return false;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var command))
        {
            command.RunAction(args);
            return true;
        }
        if (!silentFail) AddString("Unknown command: " + args[0]);
        return false;
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_chatWindow && instance.m_chatWindow.gameObject.activeInHierarchy;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_hasFocus;

    private void Awake() => instance = this;

    public bool HasFocus() => m_hasFocus;
}
