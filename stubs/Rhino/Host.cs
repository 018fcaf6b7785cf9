// Stand-in for Rhino itself: the console program that starts with one untitled document, loads the
// plug-in from its file, then runs standard input one command line at a time, raising Idle after
// each line. Its own commands stand for what a user does in Rhino and Grasshopper themselves.
using System.Reflection;
using Application = Eto.Forms.Application;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Plugin;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost;

public static class Host
{
    static PlugIn? _plugIn;

    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: Rhino <path of the plug-in .dll> [models to open before it loads]");
            return 2;
        }
        if (Start(args[0], args[1..]) is null) return 1;
        while (Console.In.ReadLine() is { } line && !line.Trim().TrimStart('_', '-').Equals("Exit", StringComparison.OrdinalIgnoreCase))
        {
            if (line.Trim().Length == 0) continue;
            RhinoApp.WriteLine("Command: " + line.Trim());
            Execute(line);
        }
        Shutdown();
        return 0;
    }

    /// <summary>
    /// Starts afresh with one untitled document, the given models and no Grasshopper, then loads the plug-in the way
    /// Rhino does: its PlugIn class and Command classes are found, OnLoad is called, and Rhino idles.
    /// Null when the load fails, after its message is printed.
    /// </summary>
    public static PlugIn? Start(string plugInPath, params string[] models)
    {
        if (Application.Instance is null) _ = new Application(new StandInPlatform());
        Shutdown();
        Panels.Reset();
        RhinoApp.Commands.Clear();
        RegisterHostCommands();
        RhinoDoc.New();
        foreach (var model in models) RhinoDoc.Open(model, out _);
        var assembly = Assembly.LoadFrom(Path.GetFullPath(plugInPath));
        var plugIn = (PlugIn)Activator.CreateInstance(assembly.GetTypes().Single(type => type.IsSubclassOf(typeof(PlugIn))))!;
        foreach (var type in assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(Command)) && !type.IsAbstract))
        {
            var command = (Command)Activator.CreateInstance(type)!;
            RhinoApp.Commands[command.EnglishName] = () => command.Run(RhinoDoc.ActiveDoc!);
        }
        var errorMessage = "";
        if (plugIn.Load(ref errorMessage) != LoadReturnCode.Success)
        {
            RhinoApp.WriteLine($"Unable to load {Path.GetFileName(plugInPath)}: {errorMessage}");
            return null;
        }
        _plugIn = plugIn;
        Idle();
        return plugIn;
    }

    /// <summary>Runs one command line, then lets Rhino idle a few times as it does while it waits.</summary>
    public static void Execute(string line)
    {
        RhinoApp.RunScript(line, false);
        Idle();
    }

    static void Idle()
    {
        for (var turn = 0; turn < 3; turn++) RhinoApp.RaiseIdle();
        PanelScreen.PrintIfChanged();
    }

    /// <summary>Shuts the plug-in down and closes every document, as Rhino does on exit.</summary>
    public static void Shutdown()
    {
        _plugIn?.Shutdown();
        _plugIn = null;
        RhinoDoc.CloseAll();
        Instances.DocumentServer = null!;
    }

    static void RegisterHostCommands()
    {
        var commands = RhinoApp.Commands;
        commands["New"] = () => RhinoDoc.New();
        commands["Open"] = () =>
        {
            if (RhinoDoc.Open(Ask("File to open"), out _) is null) RhinoApp.WriteLine("Not a model file.");
        };
        commands["Save"] = () => RhinoDoc.ActiveDoc!.Save(RhinoDoc.ActiveDoc.Path.Length > 0 ? RhinoDoc.ActiveDoc.Path : Ask("File to save"));
        commands["SaveAs"] = () => RhinoDoc.ActiveDoc!.Save(Ask("File to save"));
        commands["Close"] = () =>
        {
            // As in Rhino, closing the last model leaves a new untitled one.
            RhinoDoc.ActiveDoc!.Close();
            if (RhinoDoc.ActiveDoc is null) RhinoDoc.New();
        };
        commands["Grasshopper"] = StartGrasshopper;
        commands["GrasshopperNew"] = () =>
        {
            StartGrasshopper();
            Instances.DocumentServer.AddDocument(new GH_Document());
        };
        commands["GrasshopperOpen"] = () =>
        {
            StartGrasshopper();
            if (!new GH_RhinoScriptInterface().OpenDocument(Ask("Definition to open"))) RhinoApp.WriteLine("Not a definition file.");
        };
        commands["GrasshopperSave"] = () => SaveGrasshopper(ActiveDefinition().FilePath.Length > 0 ? ActiveDefinition().FilePath : Ask("Definition to save"));
        commands["GrasshopperSaveAs"] = () => SaveGrasshopper(Ask("Definition to save"));
        commands["GrasshopperClose"] = () => Instances.DocumentServer.RemoveDocument(ActiveDefinition());
        commands["PanelClick"] = () => PanelScreen.Click(Ask("Text to click"));
        commands["PanelSelect"] = () => PanelScreen.Select(int.TryParse(Ask("Row to select"), out var row) ? row : 0);
    }

    static string Ask(string prompt) => RhinoApp.Prompt(prompt) ?? throw new OperationCanceledException("No input.");

    static void StartGrasshopper()
    {
        if (Instances.IsDocumentServer) return;
        Instances.DocumentServer = new GH_DocumentServer();
        RhinoApp.WriteLine("Grasshopper started.");
    }

    static GH_Document ActiveDefinition() => Instances.IsDocumentServer && Instances.DocumentServer.Any()
        ? Instances.DocumentServer[0] : throw new InvalidOperationException("No Grasshopper definition is open.");

    /// <summary>The new path is set, raising FilePathChanged, before the file is written.</summary>
    static void SaveGrasshopper(string path)
    {
        var document = ActiveDefinition();
        document.FilePath = Path.GetFullPath(path);
        if (!new GH_DocumentIO(document).SaveQuiet(document.FilePath)) RhinoApp.WriteLine("Could not save the definition.");
    }
}
