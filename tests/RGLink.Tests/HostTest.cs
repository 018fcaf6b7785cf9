using System.Runtime.CompilerServices;
using System.Text.Json;
using Grasshopper;
using Grasshopper.Kernel;
using RGLink.Core;
using RhinoHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RGLink.Tests;

/// <summary>
/// Starts the plug-in through the host's loader, as the start does, in a fresh folder, and drives it
/// the way a user does: command lines with the prompts' answers on standard input.
/// </summary>
public abstract class HostTest : IDisposable
{
    /// <summary>The local application data folder of the whole run: RGLink.log, pairs.json, settings.</summary>
    internal static readonly string DataHome = Directory.CreateTempSubdirectory("rglink-data").FullName;

    [ModuleInitializer]
    internal static void UseTemporaryDataHome() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    protected readonly string Folder = Directory.CreateTempSubdirectory("rglink").FullName;

    protected HostTest()
    {
        var settings = Path.Combine(DataHome, "RhinoStandIn");
        if (Directory.Exists(settings)) Directory.Delete(settings, true);
        Start();
    }

    protected static string Start(params string[] models) =>
        Capture(() => Assert.NotNull(Host.Start(Path.Combine(AppContext.BaseDirectory, "RGLink.dll"), models)), []);

    protected static string Restart(params string[] models)
    {
        Capture(Host.Shutdown, []);
        return Start(models);
    }

    /// <summary>Runs one command line with the prompts' answers on standard input; returns what it printed.</summary>
    protected static string Run(string line, params string[] answers) => Capture(() => Host.Execute(line), answers);

    static string Capture(Action action, string[] answers)
    {
        var (output, input) = (Console.Out, Console.In);
        var written = new StringWriter();
        Console.SetOut(written);
        Console.SetIn(new StringReader(string.Concat(answers.Select(answer => answer + "\n"))));
        try { action(); }
        finally { Console.SetOut(output); Console.SetIn(input); }
        return written.ToString();
    }

    protected string PathOf(string name) => Path.Combine(Folder, name);

    /// <summary>Saves the active model under the name.</summary>
    protected string Model(string name = "model.3dm")
    {
        Run("SaveAs " + PathOf(name));
        return PathOf(name);
    }

    /// <summary>An empty definition written through the Grasshopper stand-in, Grasshopper not started.</summary>
    protected string Definition(string name)
    {
        new GH_DocumentIO(new GH_Document()).SaveQuiet(PathOf(name));
        return PathOf(name);
    }

    /// <summary>A saved model linked with new definitions of the names.</summary>
    protected (string Model, string[] Definitions) Linked(params string[] names)
    {
        var model = Model();
        var definitions = names.Select(Definition).ToArray();
        Run("RGLinkAdd", string.Join(";", definitions));
        Run("Save");
        return (model, definitions);
    }

    protected static GrasshopperLinkReference? Reference(string definition)
    {
        var io = new GH_DocumentIO();
        Assert.True(io.Open(definition));
        return GrasshopperLinkReference.TryDeserialize(io.Document!.ValueTable.GetValue(GrasshopperLinkReference.MetadataKey, ""), out var reference) ? reference : null;
    }

    protected static Dictionary<string, string> ModelStrings(string model) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(model))!;

    protected static ProjectLinkRecord? Project(string model) =>
        ModelStrings(model).TryGetValue(ProjectLinkRecord.MetadataKey, out var json) && ProjectLinkRecord.TryDeserialize(json, out var project) ? project : null;

    protected static int OpenCount(string definition) =>
        Instances.IsDocumentServer ? Instances.DocumentServer.Count(document => document.FilePath == definition) : 0;

    public void Dispose()
    {
        Capture(Host.Shutdown, []);
        Directory.Delete(Folder, true);
    }
}
