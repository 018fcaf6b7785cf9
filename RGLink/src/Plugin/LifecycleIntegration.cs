/*
 * Watches Rhino and Grasshopper document events to open linked counterparts and to turn a Save As
 * of a linked file into an inherited link. Start hooks only Rhino events; Grasshopper hooks are
 * installed from Rhino's idle handler once Grasshopper's document server exists. Open requests
 * made before then are queued and replayed there. A SessionOpenGuard records paths this class
 * opens itself, and a Grasshopper document arriving at such a path skips the reverse Rhino open.
 * Handlers run through Safe, which logs exceptions instead of letting them escape, and Dispose
 * unhooks and resets all state so Start can run again.
 */
namespace RGLink.Plugin;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Plugin;
using RGLink.Core;
using Rhino;

/// <summary>Detects explicit Save As and manually opened documents for both Rhino and Grasshopper.</summary>
public sealed class LifecycleIntegration : IDisposable
{
    private readonly SessionOpenGuard _openGuard = new();
    /// <summary>
    /// Keyed by runtime serial number. BeginSave stores the pre-save path and EndSave removes it,
    /// so each entry spans a single save.
    /// </summary>
    private readonly Dictionary<uint, string> _rhinoPathsBeforeSave = [];
    /// <summary>
    /// Tracks which documents carry a FilePathChanged subscription, so no document is subscribed
    /// twice or unsubscribed when it never was.
    /// </summary>
    private readonly HashSet<GH_Document> _observedGrasshopperDocuments = [];
    /// <summary>
    /// Comparison ignores case, so full paths that differ only in letter case are queued once.
    /// </summary>
    private readonly HashSet<string> _pendingGrasshopperOpens = new(StringComparer.OrdinalIgnoreCase);
    private bool _started;
    private bool _grasshopperHooked;
    /// <summary>
    /// Set only while queued opens wait for Grasshopper to launch. OnIdle runs the launch command
    /// only when this flag is set and the queue is non-empty.
    /// </summary>
    private bool _grasshopperLaunchRequested;
    /// <summary>
    /// Makes the scan of already-open Rhino documents happen once, on the first idle tick.
    /// </summary>
    private bool _startupScanned;

    public void Start()
    {
        // Repeated calls would add the same handlers again, so only the first call subscribes.
        if (_started) return;
        _started = true;
        RhinoDoc.EndOpenDocument += RhinoDocumentOpened;
        RhinoDoc.ActiveDocumentChanged += RhinoActiveDocumentChanged;
        RhinoDoc.BeginSaveDocument += RhinoDocumentBeginSave;
        RhinoDoc.EndSaveDocument += RhinoDocumentEndSave;
        RhinoApp.Idle += OnIdle;
        RGLinkLog.Write("Lifecycle integration started; Grasshopper discovery deferred until Rhino idle.");
    }

    public void Dispose()
    {
        if (!_started) return;
        _started = false;
        RhinoDoc.EndOpenDocument -= RhinoDocumentOpened;
        RhinoDoc.ActiveDocumentChanged -= RhinoActiveDocumentChanged;
        RhinoDoc.BeginSaveDocument -= RhinoDocumentBeginSave;
        RhinoDoc.EndSaveDocument -= RhinoDocumentEndSave;
        RhinoApp.Idle -= OnIdle;
        if (_grasshopperHooked)
        {
            Instances.DocumentServer.DocumentAdded -= GrasshopperDocumentAdded;
            Instances.DocumentServer.DocumentRemoved -= GrasshopperDocumentRemoved;
        }
        foreach (var document in _observedGrasshopperDocuments.ToArray()) document.FilePathChanged -= GrasshopperFilePathChanged;
        _observedGrasshopperDocuments.Clear();
        _rhinoPathsBeforeSave.Clear();
        _pendingGrasshopperOpens.Clear();
        // Clearing these flags lets a later Start re-hook Grasshopper and repeat the startup scan.
        _grasshopperHooked = false;
        _grasshopperLaunchRequested = false;
        _startupScanned = false;
        RGLinkLog.Write("Lifecycle integration stopped.");
    }

    private void OnIdle(object? sender, EventArgs e) => Safe("Idle", () =>
    {
        // Do not ask Grasshopper for its document collection during Rhino's
        // start-handler turn. Launch the Grasshopper plugin first, then discover
        // the live server from Rhino's own idle event. This avoids re-entering
        // plugin loading before Rhino has finished its command setup.
        if (Instances.IsDocumentServer)
        {
            EnsureGrasshopperHooks();
            DrainPendingGrasshopperOpens();
        }
        else if (_grasshopperLaunchRequested && _pendingGrasshopperOpens.Count > 0)
        {
            // The flag is cleared before the attempt and restored on rejection. This gives at most
            // one launch attempt per idle tick, with retries on later ticks until the document
            // server appears.
            _grasshopperLaunchRequested = false;
            if (!RhinoApp.RunScript("_Grasshopper", false))
            {
                _grasshopperLaunchRequested = true;
                RGLinkLog.Write("Grasshopper launch command was rejected; will retry on Rhino idle.");
            }
            else RGLinkLog.Write("Grasshopper launch command accepted from Rhino idle.");
        }

        // The scan runs on the first tick whether or not Grasshopper is up. For example, if the
        // server is absent, the endpoints it opens are queued, and the launch happens on a later
        // tick because this tick's launch branch has already run.
        if (_startupScanned) return;
        _startupScanned = true;
        foreach (var document in RhinoDoc.OpenDocuments()) AutoOpenGrasshopper(document);
    });

    private void EnsureGrasshopperHooks()
    {
        if (_grasshopperHooked || !Instances.IsDocumentServer) return;
        var server = Instances.DocumentServer;
        server.DocumentAdded += GrasshopperDocumentAdded;
        server.DocumentRemoved += GrasshopperDocumentRemoved;
        _grasshopperHooked = true;
        // Documents that were open before the hooks attached are observed with auto-open, so their
        // Rhino counterparts open too.
        foreach (var document in server.ToArray()) ObserveGrasshopperDocument(document, autoOpen: true);
        RGLinkLog.Write("Grasshopper document hooks installed.");
    }

    public bool OpenGrasshopper(string path)
    {
        try
        {
            // The path is normalized before the existence check and queueing, so relative and
            // absolute forms of one file match. A true return from the queue branch means the
            // request was accepted, not that the file is open.
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) return false;
            // Startup callers may request the counterpart before Grasshopper's
            // DocumentServer exists. Keep the request and let the Rhino idle
            // handler launch the plugin after Rhino has left its callback.
            if (!Instances.IsDocumentServer)
            {
                _pendingGrasshopperOpens.Add(path);
                _grasshopperLaunchRequested = true;
                RGLinkLog.Write("Grasshopper endpoint queued until Rhino idle: " + path);
                return true;
            }
            EnsureGrasshopperHooks();
            var server = Instances.DocumentServer;
            var index = server.IndexOf(path);
            // If the document is open but duplicates are allowed, execution falls through and
            // another copy is opened.
            if (index >= 0 && RGLinkSettings.PreventDuplicates)
            {
                // While duplicates are prevented, repeated Open Both actions are
                // idempotent even if the exact same endpoint was left in a background tab.
                if (RGLinkSettings.FocusCounterpart) server.PromoteDocument(server[index]);
                RGLinkLog.Write("Grasshopper endpoint already open: " + path);
                return true;
            }
            // The expectation is set before opening so the DocumentAdded event skips the reverse
            // Rhino open. It is withdrawn on failure so it cannot suppress a later, unrelated open
            // of the same path.
            _openGuard.Expect(path);
            var opened = new GH_RhinoScriptInterface().OpenDocument(path);
            if (!opened) _openGuard.Consume(path);
            RGLinkLog.Write($"Grasshopper endpoint open {(opened ? "succeeded" : "failed")}: {path}");
            return opened;
        }
        catch (Exception exception)
        {
            // Any failure, including an invalid path passed to GetFullPath, is logged and reported
            // as false.
            RGLinkLog.Write($"Could not open Grasshopper endpoint '{path}'.", exception);
            return false;
        }
    }

    private void RhinoDocumentOpened(object? sender, DocumentOpenEventArgs e) => Safe("Rhino document opened", () =>
    {
        // Merges, reference opens and unnamed documents are ignored, so only real file opens
        // trigger counterparts.
        if (e.Merge || e.Reference || string.IsNullOrWhiteSpace(e.FileName)) return;
        if (e.Document is not { } document || string.IsNullOrWhiteSpace(document.Path)) return;
        // Unlike the Grasshopper side, consuming the expectation here does not skip auto-open.
        // When duplicates are prevented, the already-open Grasshopper endpoint is just reused.
        if (_openGuard.Consume(document.Path)) RGLinkLog.Write("Rhino open guard consumed; applying endpoint auto-open policy: " + document.Path);
        AutoOpenGrasshopper(document);
        LinkService.Instance.NotifyStateChanged();
    });

    private static void RhinoActiveDocumentChanged(object? sender, DocumentEventArgs e) =>
        LinkService.Instance.NotifyStateChanged();

    private void RhinoDocumentBeginSave(object? sender, DocumentSaveEventArgs e) => Safe("Rhino begin save", () =>
    {
        if (e.ExportSelected || e.Document is not { } document) return;
        var current = document.Path;
        // The pre-save path is recorded even for plain saves, before any early return, so EndSave
        // always has something to compare against.
        _rhinoPathsBeforeSave[document.RuntimeSerialNumber] = current;
        // A first save of an untitled model, or a save to the same path, is not a Save As and
        // leaves the metadata unchanged.
        if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(e.FileName) || PathResolver.Equal(current, e.FileName)) return;

        // Rhino's saved header contains this pre-save metadata, so the new
        // file deterministically becomes Inherited and cannot block on Grasshopper.
        if (!EmbeddedMetadata.TryReadProject(document, out var project) || project!.State != PairState.Linked) return;
        // Only a currently linked project is converted; already inherited projects are saved as they
        // are.
        var inherited = project.ForRhinoSaveAs(e.FileName);
        // The new record is written before Rhino writes the file, so the saved copy carries the
        // inherited state.
        EmbeddedMetadata.WriteProject(document, inherited);
        LinkService.Instance.RecordProjectSnapshot(inherited);
        RGLinkLog.Write($"Rhino Save As inherited project {project.ProjectId} as pending project {inherited.ProjectId}: {e.FileName}");
        LinkService.Instance.NotifyStateChanged();
    });

    private void RhinoDocumentEndSave(object? sender, DocumentSaveEventArgs e)
    {
        LinkService.Instance.NotifyStateChanged();
        Safe("Rhino end save", () =>
        {
            if (e.ExportSelected || e.Document is not { } document) return;
            // Only saves seen by BeginSave have an entry, and it is removed here so the map does
            // not keep stale serial numbers.
            if (!_rhinoPathsBeforeSave.TryGetValue(document.RuntimeSerialNumber, out var previous)) return;
            _rhinoPathsBeforeSave.Remove(document.RuntimeSerialNumber);
            if (string.IsNullOrWhiteSpace(previous) || string.IsNullOrWhiteSpace(e.FileName) || PathResolver.Equal(previous, e.FileName)) return;
            // The hint prints whenever the model is Inherited after a path change. That covers
            // projects converted in BeginSave and projects that were already inherited.
            if (!EmbeddedMetadata.TryReadProject(document, out var project) || project!.State != PairState.Inherited) return;
            RhinoApp.WriteLine("[RGLink] Rhino Save As inherited the links as pending; confirm each reassignment explicitly.");
        });
    }

    private void GrasshopperDocumentAdded(GH_DocumentServer sender, GH_Document document) => Safe("Grasshopper document added", () =>
        { ObserveGrasshopperDocument(document, autoOpen: true); LinkService.Instance.NotifyStateChanged(); });

    private void GrasshopperDocumentRemoved(GH_DocumentServer sender, GH_Document document) => Safe("Grasshopper document removed", () =>
        { UnobserveGrasshopperDocument(document); LinkService.Instance.NotifyStateChanged(); });

    private void ObserveGrasshopperDocument(GH_Document document, bool autoOpen)
    {
        // Keep watching even for already-open documents so Grasshopper's
        // explicit Save As can create an inherited counterpart.
        if (_observedGrasshopperDocuments.Add(document)) document.FilePathChanged += GrasshopperFilePathChanged;
        // Unsaved documents, and observation without auto-open, stop after subscribing.
        if (!autoOpen || string.IsNullOrWhiteSpace(document.FilePath)) return;
        // A path this class just opened from Rhino is consumed here, so the counterpart does not
        // reopen Rhino in a loop.
        if (_openGuard.Consume(document.FilePath)) return;
        AutoOpenRhino(document);
    }

    private void UnobserveGrasshopperDocument(GH_Document document)
    {
        if (_observedGrasshopperDocuments.Remove(document)) document.FilePathChanged -= GrasshopperFilePathChanged;
    }

    private void GrasshopperFilePathChanged(object sender, GH_DocFilePathEventArgs e) => Safe("Grasshopper Save As", () =>
    {
        // An empty old path means a first save, not a Save As, so nothing changes.
        if (string.IsNullOrWhiteSpace(e.OldFilePath) || string.IsNullOrWhiteSpace(e.NewFilePath) || PathResolver.Equal(e.OldFilePath, e.NewFilePath)) return;
        if (!EmbeddedMetadata.TryReadReference(e.Document, out var reference) || reference!.State != PairState.Linked) return;
        // Only the Grasshopper document's reference is rewritten; the Rhino project still lists
        // the original endpoint until it is relinked.
        var inherited = reference.ForGrasshopperSaveAs(e.NewFilePath);
        EmbeddedMetadata.WriteReference(e.Document, inherited);
        RhinoApp.WriteLine("[RGLink] Grasshopper Save As inherited the link as pending; relink it explicitly from Rhino.");
        RGLinkLog.Write($"Grasshopper Save As inherited endpoint {reference.EndpointId} as pending endpoint {inherited.EndpointId}: {e.NewFilePath}");
    });

    private void AutoOpenGrasshopper(RhinoDoc document)
    {
        // Both the global setting and a Linked project are required; inherited projects never
        // auto-open anything.
        if (!RGLinkSettings.AutoOpen || !EmbeddedMetadata.TryReadProject(document, out var project) || project!.State != PairState.Linked) return;
        LinkService.Instance.RecordProjectSnapshot(project);
        // Each endpoint needs its own AutoOpen flag and Linked state; the rest are silently
        // skipped.
        foreach (var endpoint in project.Endpoints.Where(item => item.AutoOpen && item.State == PairState.Linked))
        {
            var target = LinkService.ResolveGrasshopperPath(document.Path, endpoint);
            // A null target means the endpoint could not be resolved. It is logged, and the
            // console warning appears only if broken-link warnings are enabled.
            if (target is not null) OpenGrasshopper(target);
            else
            {
                RGLinkLog.Write($"Auto-open skipped missing endpoint {endpoint.EndpointId}: {endpoint.GrasshopperPath}");
                if (RGLinkSettings.BrokenLinkWarnings) RhinoApp.WriteLine($"[RGLink] Linked Grasshopper definition is missing: {endpoint.GrasshopperPath}");
            }
        }
    }

    private void AutoOpenRhino(GH_Document document)
    {
        if (!RGLinkSettings.AutoOpen || !EmbeddedMetadata.TryReadReference(document, out var reference) || reference!.State != PairState.Linked) return;
        var target = LinkService.ResolveRhinoPath(document.FilePath, reference);
        if (target is null && RGLinkSettings.BrokenLinkWarnings) RhinoApp.WriteLine($"[RGLink] Linked Rhino model is missing: {reference.RhinoPath}");
        // An already open model is skipped before setting an expectation, because no open event
        // would consume it.
        if (target is null || IsRhinoOpen(target)) return;
        _openGuard.Expect(target);
        var opened = RhinoDoc.Open(target, out var alreadyOpen);
        // The expectation is withdrawn only when Rhino neither opened the file nor reported it
        // already open.
        if (opened is null && !alreadyOpen) _openGuard.Consume(target);
        RGLinkLog.Write($"Reverse Grasshopper-to-Rhino open {(opened is not null || alreadyOpen ? "succeeded" : "failed")}: {target}");
    }

    private void DrainPendingGrasshopperOpens()
    {
        if (!Instances.IsDocumentServer || _pendingGrasshopperOpens.Count == 0) return;
        _grasshopperLaunchRequested = false;
        // The set is copied and cleared before replaying, so a path re-queued during the loop is
        // kept instead of mutating the set being iterated.
        var paths = _pendingGrasshopperOpens.ToArray();
        _pendingGrasshopperOpens.Clear();
        foreach (var path in paths) OpenGrasshopper(path);
    }

    private static bool IsRhinoOpen(string path) =>
        RhinoDoc.OpenDocuments().Any(document => !string.IsNullOrWhiteSpace(document.Path) && PathResolver.Equal(document.Path, path));

    private static void Safe(string operation, Action action)
    {
        // Every exception is swallowed. The short message goes to Rhino's command line and the
        // full exception to the log.
        try { action(); }
        catch (Exception ex) { RhinoApp.WriteLine("[RGLink] Lifecycle " + operation + ": " + ex.Message); RGLinkLog.Write("Lifecycle " + operation + " failed.", ex); }
    }
}
