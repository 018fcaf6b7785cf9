// Stand-in for RhinoCommon's application (namespace Rhino): the command line is the console,
// commands run by English name, Idle is raised by the host between command lines, and plug-in
// settings are kept in a file per plug-in.
using System.Text.Json;
using Rhino.Commands;
using RhinoHost;

namespace Rhino;

public static class RhinoApp
{
    /// <summary>Every command the host knows, by English name.</summary>
    internal static readonly Dictionary<string, Action> Commands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>What followed a command's name on its line: the answer to its first prompt.</summary>
    static readonly Queue<string> Typed = new();

    public static Version Version { get; } = new(8, 0);
    public static event EventHandler? Idle;

    public static void WriteLine(string message) => Console.WriteLine(message);

    /// <summary>Runs a command line such as "_Grasshopper"; false when no such command is registered.</summary>
    public static bool RunScript(string script, bool echo)
    {
        var line = script.Trim().TrimStart('_', '-');
        var split = line.IndexOf(' ');
        var name = split < 0 ? line : line[..split];
        if (!Commands.TryGetValue(name, out var command))
        {
            WriteLine($"Unknown command: {name}");
            return false;
        }
        if (echo) WriteLine("Command: " + name);
        Typed.Clear();
        if (split >= 0) Typed.Enqueue(line[(split + 1)..].Trim());
        try { command(); }
        catch (Exception exception) { WriteLine($"{name} failed: {exception.Message}"); }
        finally { Typed.Clear(); }
        return true;
    }

    /// <summary>Prints a prompt and reads its answer from the command line; null at end of input.</summary>
    internal static string? Prompt(string prompt)
    {
        WriteLine(prompt);
        return Typed.Count > 0 ? Typed.Dequeue() : Console.In.ReadLine();
    }

    /// <summary>One idle turn: first what Eto was asked to run later, then the Idle event.</summary>
    internal static void RaiseIdle()
    {
        StandInPlatform.RunPending();
        Idle?.Invoke(null, EventArgs.Empty);
    }
}

public sealed class PersistentSettings
{
    readonly string _path;
    readonly Dictionary<string, bool> _values;

    internal PersistentSettings(string path)
    {
        _path = path;
        _values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(path)) ?? new() : new();
    }

    public bool GetBool(string key, bool defaultValue) => _values.TryGetValue(key, out var value) ? value : defaultValue;

    public void SetBool(string key, bool value)
    {
        _values[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_values));
    }
}
