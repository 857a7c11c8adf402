// Stand-in for the game's console (assembly_valheim): Terminal holds the static command table;
// a ConsoleCommand registers itself in it under its name. Console runs typed lines by their first
// word and prints to standard output.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        public bool AlwaysRefreshTabOptions;
        public bool OnlyInteractive;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool onlyInteractive = false)
        {
            // The optionsFetcher argument is dropped here, while the game's command keeps it to
            // supply tab-completion options.
            Command = command;
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            AlwaysRefreshTabOptions = alwaysRefreshTabOptions;
            OnlyAdmin = onlyAdmin;
            OnlyInteractive = onlyInteractive;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action(args);
        }
    }

    protected virtual void Awake()
    {
        if (!commands.ContainsKey("help")) InitTerminal();
    }

    private static void InitTerminal()
    {
        new ConsoleCommand("help", "Shows the console commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command))
                args.Context.Print(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("quit", "Quits the game", args => Application.Quit());
    }

    /// <summary>Runs a typed line through the command named by its first word.</summary>
    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0) return;
        // This stub runs any matching command, without the cheat, server-only or admin checks the
        // game's terminal makes before running one.
        if (commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command)) command.RunAction(args);
        else Print("Unknown command " + args.Args[0]);
    }

    public void Print(string text)
    {
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }
}
