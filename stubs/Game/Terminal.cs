// Stand-in for the game's console: commands by name, the game's own `devcommands` switch (Terminal.m_cheat),
// and the lines printed to it, kept in its buffer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static bool m_cheat;
    private static readonly Dictionary<string, (string help, bool cheat, Action<string[]> run)> s_commands = new Dictionary<string, (string, bool, Action<string[]>)>();
    public List<string> m_chatBuffer = new List<string>();

    public static void AddCommand(string name, string help, Action<string[]> run, bool isCheat = false) => s_commands[name.ToLowerInvariant()] = (help, isCheat, run);

    /// <summary>Runs a typed line: the command named by its first word gets the other words.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        string name = words[0].ToLowerInvariant();
        if (name == "devcommands")
        {
            m_cheat = !m_cheat;
            AddString("Dev commands: " + m_cheat);
            return;
        }
        if (!s_commands.TryGetValue(name, out var command)) { AddString("Unknown command " + words[0]); return; }
        if (command.cheat && !m_cheat) { AddString("'" + words[0] + "' is a cheat command: use devcommands first."); return; }
        string[] args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);
        command.run(args);
    }

    public void AddString(string text) => m_chatBuffer.Add(text);
}

public class Console : Terminal
{
    public static Console instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => false;
    public void Print(string text) => AddString(text);
    public bool IsCheatsEnabled() => m_cheat;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool HasFocus() => false;
    public bool IsChatDialogWindowVisible() => false;
}

/// <summary>The game's graphics settings; none without a screen.</summary>
public class GraphicsSettingsManager : MonoBehaviour
{
    public static GraphicsSettingsManager Instance;
}
