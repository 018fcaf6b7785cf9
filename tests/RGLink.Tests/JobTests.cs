/*
 * Drives each RGLink command through the test host by name and checks the results. Answers to
 * prompts are passed as further arguments. Each test checks the printed text, the link data stored
 * in models, definitions and the shared pairs.json, and how many times each definition has been
 * opened. Most tests start from a saved model linked to one or more definitions. They then delete,
 * move or save-as files, restart the host or switch documents before asserting. One test captures
 * what a launched browser prints by swapping the process's standard output descriptor through
 * libc.
 */
using System.Runtime.InteropServices;
using Grasshopper;
using Grasshopper.Kernel;
using RGLink.Core;
using Rhino;

namespace RGLink.Tests;

/// <summary>One test for each job, driven through the host as a user drives it.</summary>
public sealed class JobTests : HostTest
{
    /// <summary>
    /// No setup is done here. The log line, the info status and the panel hint for an unsaved
    /// document must all exist as soon as the host has loaded the plugin.
    /// </summary>
    [Fact]
    public void Load_RegistersPanelAndCommandsAndLogs()
    {
        Assert.Contains("RGLink 1.0.0 loaded", File.ReadAllText(Path.Combine(DataHome, "RGLink", "RGLink.log")));
        Assert.Contains("RGLink: Not Linked", Run("RGLinkInfo"));
        Assert.Contains("Save a Rhino model to begin.", Run("RGLinkPanel"));
    }

    [Fact]
    public void Add_LinksDefinitionsReportsEachBadFileAndRefusesUnsavedModel()
    {
        var model = Model();
        var (one, two) = (Definition("one.gh"), Definition("two.ghx"));
        File.WriteAllText(PathOf("notes.txt"), "");
        // The three paths go in as one semicolon-separated answer. The .txt entry is reported by
        // file name, but the two valid definitions are still added.
        var output = Run("RGLinkAdd", $"{one};{two};{PathOf("notes.txt")}");
        Assert.Contains("notes.txt: Grasshopper endpoint must be .gh or .ghx", output);
        // Passing the already linked one.gh together with a missing file makes both error messages
        // appear in one output.
        output = Run("RGLinkPair", $"{one};{PathOf("gone.gh")}");
        Assert.Contains("is already linked to this project", output);
        Assert.Contains("gone.gh: Grasshopper definition was not found", output);
        // The project is read only after Save, so the checks below see what was written to the
        // model.
        Run("Save");
        var project = Project(model)!;
        // Endpoints keep the order in which they were added.
        Assert.Equal([one, two], project.Endpoints.Select(endpoint => endpoint.GrasshopperPath));
        // The second endpoint's id is also stored in two.ghx's own reference, which ties that
        // definition to its endpoint.
        Assert.Equal(project.Endpoints[1].EndpointId, Reference(two)!.EndpointId);
        Assert.Contains(project.ProjectId.ToString(), File.ReadAllText(Path.Combine(DataHome, "RGLink", "pairs.json")));

        // After New the active document has no path, so the add command is refused.
        Run("New");
        Assert.Contains("Save the Rhino model before managing RGLink endpoints.", Run("RGLinkAdd"));
    }

    [Fact]
    public void Ownership_DeclinedStaysRefusedAcceptedReassignsAndStripsOpenFormerOwner()
    {
        var (first, definitions) = Linked("one.gh");
        var owner = Reference(definitions[0])!.ProjectId;
        Run("New");
        var second = Model("second.3dm");
        // The trailing "n" declines the reassignment prompt. The definition's reference must still
        // name the first model's project.
        Assert.Contains("Explicit reassignment was not confirmed", Run("RGLinkAdd", definitions[0], "n"));
        Assert.Equal(owner, Reference(definitions[0])!.ProjectId);

        // Answering "y" confirms the takeover. The new owner is checked only after Save.
        Assert.Contains("Confirm Reassignment", Run("RGLinkAdd", definitions[0], "y"));
        Run("Save");
        Assert.Equal(Project(second)!.ProjectId, Reference(definitions[0])!.ProjectId);
        // The first model reopens unlinked because its only definition now belongs to the second
        // model.
        Run("Open " + first);
        Assert.Contains("RGLink: Not Linked", Run("RGLinkInfo"));
    }

    [Fact]
    public void Relink_PointsEndpointAtAnotherDefinitionAndClearsTheOld()
    {
        var (model, definitions) = Linked("one.gh", "two.gh");
        var replacement = Definition("three.gh");
        var endpoint = Reference(definitions[0])!.EndpointId;
        // The endpoint is picked by its list number and the replacement path is given as the
        // answer. Its id is kept, while the old definition loses its reference.
        Run("RGLinkRelink", "1", replacement);
        Run("Save");
        Assert.Null(Reference(definitions[0]));
        Assert.Equal(endpoint, Reference(replacement)!.EndpointId);
        Assert.Equal(replacement, Project(model)!.GetEndpoint(endpoint).GrasshopperPath);
    }

    [Fact]
    public void Remove_ClearsTheDefinitionAndTheLastRemovalDeletesTheRecord()
    {
        var (model, definitions) = Linked("one.gh", "two.gh");
        // Endpoint 2 is removed by list number, which leaves one endpoint.
        Run("RGLinkRemove", "2");
        Run("Save");
        Assert.Null(Reference(definitions[1]));
        Assert.Single(Project(model)!.Endpoints);
        // With one endpoint left, an empty answer removes it. No model strings remain afterwards,
        // so the project record itself is gone.
        Run("RGLinkRemove", "");
        Run("Save");
        Assert.Null(Reference(definitions[0]));
        Assert.Empty(ModelStrings(model));
    }

    [Fact]
    public void Unpair_RemovesEveryEndpointAndTheRecord()
    {
        var (model, definitions) = Linked("one.gh", "two.gh");
        Run("RGLinkUnpair");
        Run("Save");
        Assert.All(definitions, definition => Assert.Null(Reference(definition)));
        Assert.Null(Project(model));
    }

    [Fact]
    public void Open_LaunchesGrasshopperOnIdleAndDoesNotOpenTwice()
    {
        var (_, definitions) = Linked("one.gh", "two.gh");
        // Grasshopper is not yet running as a document server, so the first open must report that
        // it started.
        Assert.False(Instances.IsDocumentServer);
        var output = Run("RGLinkOpen", "2");
        Assert.Contains("Grasshopper started.", output);
        Assert.Equal(1, OpenCount(definitions[1]));
        // Opening the same endpoint again leaves its count at one, and the other endpoint is never
        // touched.
        Run("RGLinkOpen", "2");
        Assert.Equal(1, OpenCount(definitions[1]));
        Assert.Equal(0, OpenCount(definitions[0]));
    }

    [Fact]
    public void OpenAll_OpensEveryEndpoint()
    {
        var (_, definitions) = Linked("one.gh", "two.gh");
        Run("RGLinkOpenAll");
        Assert.All(definitions, definition => Assert.Equal(1, OpenCount(definition)));
    }

    [Fact]
    public void Info_PrintsProjectRhinoPathStateAndEndpoints()
    {
        var (model, definitions) = Linked("one.gh");
        // Each endpoint line shows name, state, auto-open flag and path, separated by bars. The
        // name is the file name without its extension.
        var output = Run("RGLinkPairInfo");
        Assert.Contains($"Project ID: {Project(model)!.ProjectId}", output);
        Assert.Contains($"Rhino: {model}", output);
        Assert.Contains("State: Linked", output);
        Assert.Contains($"one | Linked | AutoOpen=True | {definitions[0]}", output);
    }

    [Fact]
    public void Panel_ShowsStatusRowsAndOpensTheSelectedRow()
    {
        var (model, definitions) = Linked("one.gh", "two.gh");
        // Deleting one.gh makes the first row, which starts selected, show as missing, and Open
        // Selected is disabled for it.
        File.Delete(definitions[0]);
        var output = Run("RGLink");
        Assert.Contains("Connected — 1 missing, 0 open.", output);
        Assert.Contains("> 1. ☑  ⚠ Missing   one", output);
        Assert.Contains("ID: " + Project(model)!.ProjectId, output);
        Assert.Contains("[Open Selected] (disabled)", output);
        // Selecting row 2 and clicking Open Selected opens two.gh. Its row then shows as open and
        // Locate is disabled.
        Run("PanelSelect 2");
        output = Run("PanelClick Open Selected");
        Assert.Contains("> 2. ☑  ● Open   two", output);
        Assert.Contains("[Locate] (disabled)", output);
    }

    [Fact]
    public void Settings_AutoOpenToggledInPanelSurvivesRestartAndStopsAutoOpen()
    {
        var (model, definitions) = Linked("one.gh");
        Run("RGLinkPanel");
        // Clicking the checkbox turns auto-open off. The setting must outlive Restart: reopening
        // the model then opens nothing and the panel still shows it unchecked.
        Assert.Contains("[ ] Auto-open Grasshopper definitions", Run("PanelClick Auto-open Grasshopper definitions"));
        Restart();
        Run("Open " + model);
        Assert.Equal(0, OpenCount(definitions[0]));
        Assert.Contains("[ ] Auto-open Grasshopper definitions", Run("RGLinkPanel"));
    }

    [Fact]
    public void AutoOpen_OpensLinkedDefinitionsOfAnOpenedModelAndOfModelsOpenBeforeLoad()
    {
        var (model, definitions) = Linked("one.gh", "two.gh");
        Run("RGLinkPanel");
        Run("PanelSelect 2");
        // Auto-open is cleared for endpoint 2 only and saved into the model, so reopening the
        // model opens one.gh alone.
        Run("PanelClick Auto Open selected definition");
        Run("Save");
        Restart();
        Run("Open " + model);
        Assert.Equal(1, OpenCount(definitions[0]));
        Assert.Equal(0, OpenCount(definitions[1]));
        // Restart(model) covers a model that is already open when the plugin loads, which must
        // auto-open its definitions as well.
        Restart(model);
        Assert.Equal(1, OpenCount(definitions[0]));
    }

    [Fact]
    public void ReverseOpen_OpensTheModelOnceWithNoLoopBack()
    {
        var (model, definitions) = Linked("one.gh", "two.gh");
        Run("Close");
        // With the model closed, opening a linked definition in Grasshopper opens the model once,
        // without the lifecycle log prefix. Auto-open of the other definition then leaves every
        // definition open exactly once.
        Assert.DoesNotContain("[RGLink] Lifecycle", Run("GrasshopperOpen " + definitions[1]));
        Assert.Equal(model, RhinoDoc.ActiveDoc!.Path);
        Assert.Single(RhinoDoc.OpenDocuments(), document => document.Path == model);
        Assert.All(definitions, definition => Assert.Equal(1, OpenCount(definition)));

        // After Save As the open model is copy.3dm.
        Run("SaveAs " + PathOf("copy.3dm"));
        Run("GrasshopperClose");
        // With Grasshopper closed, opening endpoint 1 must not bring the original model back: only
        // an unsaved document and the copy remain open.
        Run("RGLinkOpen", "1");
        Assert.Equal(1, OpenCount(definitions[0]));
        Assert.Equal(["", PathOf("copy.3dm")], RhinoDoc.OpenDocuments().Select(document => document.Path));
    }

    [Fact]
    public void RhinoSaveAs_GivesAnInheritedCopyThatRelinkingMakesIndependent()
    {
        var (model, definitions) = Linked("one.gh");
        var original = Project(model)!;
        // Save As reports the inherited links. The copy then gets fresh project and endpoint ids
        // and the Inherited state.
        Assert.Contains("Rhino Save As inherited the links", Run("SaveAs " + PathOf("copy.3dm")));
        var copy = Project(PathOf("copy.3dm"))!;
        Assert.Equal(PairState.Inherited, copy.State);
        Assert.NotEqual(original.ProjectId, copy.ProjectId);
        Assert.NotEqual(original.Endpoints[0].EndpointId, copy.Endpoints[0].EndpointId);
        Assert.Contains("Inherited Project Link", Run("RGLinkPanel"));
        // Relinking endpoint 1 to the same definition and confirming with "y" makes the copy
        // Linked. It also moves the definition's reference to the copy's project.
        Run("RGLinkRelink", "1", definitions[0], "y");
        Assert.Contains("State: Linked", Run("RGLinkInfo"));
        Assert.Equal(copy.ProjectId, Reference(definitions[0])!.ProjectId);
    }

    [Fact]
    public void GrasshopperSaveAs_GivesAnInheritedReferenceWithANewEndpoint()
    {
        var (_, definitions) = Linked("one.gh");
        var original = Reference(definitions[0])!;
        Run("GrasshopperOpen " + definitions[0]);
        // The saved-as definition keeps the project id but gets a new endpoint id and the
        // Inherited state. The source definition's reference stays equal to what it was.
        Run("GrasshopperSaveAs " + PathOf("copy.gh"));
        var copy = Reference(PathOf("copy.gh"))!;
        Assert.Equal(PairState.Inherited, copy.State);
        Assert.Equal(original.ProjectId, copy.ProjectId);
        Assert.NotEqual(original.EndpointId, copy.EndpointId);
        Assert.Equal(original, Reference(definitions[0]));
    }

    [Fact]
    public void Legacy_V2MetadataInModelAndDefinitionIsMigratedToSchema3()
    {
        var (model, definition) = (PathOf("legacy.3dm"), Definition("legacy.gh"));
        var legacy = PairRecord.Create(model, definition);
        // Schema 2 metadata is written by hand. The model file becomes a JSON object holding the
        // serialized PairRecord under the metadata key.
        File.WriteAllText(model, $$"""{"{{PairRecord.MetadataKey}}": {{System.Text.Json.JsonSerializer.Serialize(legacy.Serialize())}}}""");
        var document = new GH_Document();
        // The definition gets the same serialized record in its value table and is saved quietly.
        document.ValueTable.SetValue(PairRecord.MetadataKey, legacy.Serialize());
        new GH_DocumentIO(document).SaveQuiet(definition);

        // Opening the definition brings in its model, and the two saves then write schema 3 back
        // to both files.
        Run("GrasshopperOpen " + definition);
        Run("Save");
        Run("GrasshopperSave");
        // The legacy pair id becomes the endpoint id in the model and the project id in the
        // definition's reference. The old key is gone from the model strings.
        Assert.Equal(legacy.PairId, Project(model)!.Endpoints.Single().EndpointId);
        Assert.DoesNotContain(PairRecord.MetadataKey, ModelStrings(model).Keys);
        Assert.Equal(legacy.PairId, Reference(definition)!.ProjectId);
        var log = File.ReadAllText(Path.Combine(DataHome, "RGLink", "RGLink.log"));
        Assert.Contains("Migrated legacy Rhino metadata to schema 3: " + model, log);
        Assert.Contains("Migrated legacy Grasshopper metadata to schema 3: " + definition, log);
    }

    [Fact]
    public void WebsiteLink_OpensTheAuthorsSiteInTheBrowser()
    {
        // The browser is the repository's stand-in alone; what it prints goes to a file in place of standard output.
        var (path, printed, standardOutput) = (Environment.GetEnvironmentVariable("PATH"), PathOf("printed.txt"), dup(1));
        // PATH is pointed at the stubs/bin folder five levels above the test output, so the
        // browser launch resolves there.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin")));
        // Descriptor 1 is saved with dup and then replaced by the capture file. Child processes
        // inherit the file as their standard output until it is restored.
        using (var file = File.Create(printed)) dup2(file.SafeFileHandle.DangerousGetHandle().ToInt32(), 1);
        try
        {
            Run("RGLinkPanel");
            Assert.DoesNotContain("failed", Run("PanelClick author-site.example ↗"));
            // The browser prints asynchronously, so the file is polled up to 100 times at 50 ms,
            // about five seconds in all.
            for (var wait = 0; wait < 100 && File.ReadAllText(printed).Length == 0; wait++) Thread.Sleep(50);
        }
        finally
        {
            // Standard output and PATH are restored, and the saved descriptor closed, even when an
            // assertion above has failed.
            dup2(standardOutput, 1);
            close(standardOutput);
            Environment.SetEnvironmentVariable("PATH", path);
        }
        // The browser received the site address and printed it followed by a newline.
        Assert.Equal("https://www.author-site.example\n", File.ReadAllText(printed));
    }

    /// <summary>
    /// These are raw libc calls, so this redirection works only where libc can be loaded.
    /// </summary>
    [DllImport("libc")] static extern int dup(int descriptor);
    [DllImport("libc")] static extern int dup2(int descriptor, int target);
    [DllImport("libc")] static extern int close(int descriptor);
}
