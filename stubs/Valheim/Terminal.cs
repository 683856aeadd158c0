// Stand-in for the game (Valheim): the console. A typed line runs the registered command of that name
// with the words after it; AddString prints a line and keeps it in the chat buffer.
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleCommand
    {
        public string Description;
        public System.Action<string[]> Action;
        public System.Func<List<string>> OptionsFetcher;

        public ConsoleCommand(string command, string description, System.Action<string[]> action, System.Func<List<string>> optionsFetcher = null)
        {
            Description = description;
            Action = action;
            OptionsFetcher = optionsFetcher;
            commands[command.ToLowerInvariant()] = this;
        }

        public List<string> GetTabOptions() => OptionsFetcher != null ? OptionsFetcher() : new List<string>();

        public void RunAction(string[] args) => Action(args);
    }

    /// <summary>
    /// The game's console also refuses cheat commands unless cheats are enabled; this stub runs any
    /// registered command.
    /// </summary>
    public bool TryRunCommand(string line)
    {
        string[] words = (line ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return false;
        }
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + words[0]);
            return false;
        }
        string[] args = new string[words.Length - 1];
        System.Array.Copy(words, 1, args, 0, args.Length);
        try
        {
            command.RunAction(args);
        }
        catch (System.Exception exception)
        {
            AddString("Command " + words[0] + " failed: " + exception.Message);
        }
        return true;
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.Out.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
    }
}
