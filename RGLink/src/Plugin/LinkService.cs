/*
 * Links a saved Rhino model to Grasshopper definitions in both directions. The Rhino document
 * holds a project record listing its endpoints, and each linked definition holds a reference back
 * to that project and endpoint. The dialog-driven "ActiveRhino" methods check the active model,
 * ask for files, then hand off to the core methods. Those methods validate each path, open the
 * definition, settle ownership, write and save the definition's reference, and only then write the
 * project record, refresh the snapshot cache and raise StateChanged. If the definition cannot be
 * saved, its prior reference is put back, so the two sides never disagree after a failure.
 */
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using RGLink.Core;
using Rhino;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RGLink.Plugin
{
    /// <summary>
    /// Instance holds one shared service. Its cache and lifecycle helper live as long as the plugin
    /// does, so every command sees the same state.
    /// </summary>
    public sealed class LinkService
    {
        public static LinkService Instance { get; } = new();

        /// <summary>
        /// Raised only after a change has been written: endpoints added, relinked, removed or
        /// toggled. Subscribers get this service as sender and no event data.
        /// </summary>
        internal void NotifyStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Snapshots of project records. They are upserted after every successful metadata write
        /// and removed by project id when a project's metadata is deleted.
        /// </summary>
        readonly ProjectLinkCache _cache = new();
        internal LifecycleIntegration Lifecycle { get; } = new();

        public event EventHandler? StateChanged;

        /// <summary>
        /// Returns null both when there is no active document and when the active document has no
        /// project metadata.
        /// </summary>
        public ProjectLinkRecord? GetActiveProject()
        {
            var doc = RhinoDoc.ActiveDoc;
            return doc is not null && EmbeddedMetadata.TryReadProject(doc, out var record) ? record : null;
        }

        public bool TryGetProject(RhinoDoc document, out ProjectLinkRecord project)
            => EmbeddedMetadata.TryReadProject(document, out project);

        /// <summary>
        /// Same as AddEndpointsActiveRhino, kept under the older pairing name.
        /// </summary>
        public bool PairActiveRhino()
            => AddEndpointsActiveRhino();

        public bool AddEndpointsActiveRhino()
        {
            // A null result means the save prompt has already been shown, so the method just
            // returns false.
            var doc = RequireSavedActiveRhino();
            if (doc is null) return false;
            // Multi-select is on, so several definitions can be linked in one batch.
            var dialog = CreateGrasshopperPicker("Add Grasshopper definitions", true);
            if (dialog.ShowDialog(Application.Instance.MainForm) != DialogResult.Ok) return false;
            // Passes the interactive prompt, so a definition owned by another project can be
            // reassigned if the user confirms.
            var batch = AddEndpoints(
                doc,
                dialog.Filenames,
                ConfirmOwnershipReassignment,
                true);
            ShowBatchErrors(batch);
            // Returns true if at least one file was added, even when others failed. Those errors
            // were shown just before.
            return batch.AddedCount > 0;
        }

        /// <summary>
        /// Each path is handled in its own try block, so one bad file adds to the errors without
        /// stopping the rest. The outer catch only covers failures before the loop: an unsaved
        /// model or unreadable project metadata. Without a confirmation callback, any file owned by
        /// another project is rejected.
        /// </summary>
        public LinkBatchResult AddEndpoints(RhinoDoc document, IEnumerable<string> grasshopperPaths, Func<OwnershipConflict, bool>? confirmOwnershipReassignment = null, bool autoOpen = true)
        {
            var added = new List<Guid>();
            var errors = new List<string>();
            try
            {
                EnsureSaved(document);
                // An existing project is promoted, which refreshes its model path and marks it
                // linked. Otherwise a new record starts from the model path. If no file ends up
                // added, neither record is written.
                ProjectLinkRecord project = EmbeddedMetadata.TryReadProject(document, out var existing)
                    ? PromoteProject(existing, document.Path) : ProjectLinkRecord.Create(document.Path);
                // Blank entries are dropped, and duplicates are removed ignoring case. "C:\a.gh"
                // and "C:\A.GH" count once. Spellings that differ in other ways are caught by the
                // already-linked check below.
                foreach (var supplied in grasshopperPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var path = Path.GetFullPath(supplied);
                        EnsureGrasshopperFile(path);
                        // Rejects a path this project already links, compared through
                        // PathResolver.Equal rather than plain string equality.
                        if (project.Endpoints.Any(endpoint => PathResolver.Equal(endpoint.GrasshopperPath, path)))
                            throw new InvalidOperationException($"'{path}' is already linked to this project.");
                        // Disposing this handle closes the definition only if it was loaded from
                        // disk just for this edit.
                        using var target = OpenGrasshopperForMetadata(path);
                        // The prior reference is captured so it can be restored if saving fails.
                        var previousReferenceExisted = EmbeddedMetadata.TryReadReference(target.Document, out var priorReference);
                        // With no endpoint id given, a file whose reference points at this same
                        // project passes with no conflict. A different project needs confirmation,
                        // or the call throws.
                        var conflict = EnsureOwnership(project, path, target.Document, confirmOwnershipReassignment);
                        var next = project.AddEndpoint(path, autoOpen: autoOpen);
                        // The last endpoint of the returned record is taken as the one just added.
                        // Its id goes into the reference.
                        var endpoint = next.Endpoints[^1];
                        EmbeddedMetadata.WriteReference(target.Document, next.CreateReference(endpoint.EndpointId));
                        // The definition is saved before the Rhino metadata is written. A failed
                        // save leaves the project record untouched, and the in-memory reference is
                        // rolled back.
                        if (!target.Save())
                        {
                            RestoreReference(target.Document, previousReferenceExisted, priorReference);
                            throw new InvalidOperationException("Could not save Grasshopper metadata.");
                        }
                        // The working project advances only after a successful save, so later
                        // files build on every endpoint added so far.
                        project = next;
                        EmbeddedMetadata.WriteProject(document, project);
                        _cache.Upsert(project);
                        // The former owner is cleaned up only once the new link is stored, so a
                        // failure earlier leaves both owners as they were.
                        if (conflict is not null) RemoveEndpointFromOpenFormerOwner(conflict);
                        added.Add(endpoint.EndpointId);
                        RGLinkLog.Write($"Added endpoint {endpoint.EndpointId} to project {project.ProjectId}: {path}");
                    }
                    catch (Exception exception)
                    {
                        errors.Add($"{supplied}: {exception.Message}");
                        RGLinkLog.Write($"Could not add Grasshopper endpoint '{supplied}'.", exception); }
                }
            }
            catch (Exception exception)
            {
                errors.Add(exception.Message);
                RGLinkLog.Write("Could not add Grasshopper endpoints.", exception);
            }
            // StateChanged is skipped when nothing was added, even if errors occurred.
            if (added.Count > 0) NotifyStateChanged();
            return new LinkBatchResult(added, errors);
        }

        /// <summary>
        /// Succeeds only when exactly one endpoint was added. A blank path or any failure gives
        /// false.
        /// </summary>
        public bool Pair(RhinoDoc document, string grasshopperPath)
            => AddEndpoints(document, new[] { grasshopperPath }).AddedCount == 1;

        /// <summary>
        /// Falls back to adding endpoints when the model has no project or no endpoints. Otherwise
        /// it relinks the first endpoint.
        /// </summary>
        public bool RelinkActiveRhino()
        {
            var doc = RequireSavedActiveRhino();
            if (doc is null) return false;
            if (!EmbeddedMetadata.TryReadProject(doc, out var project) || project.Endpoints.Count == 0)
                return AddEndpointsActiveRhino();
            return RelinkEndpointActiveRhino(project.Endpoints[0].EndpointId);
        }

        public bool RelinkEndpointActiveRhino(Guid endpointId)
        {
            var doc = RequireSavedActiveRhino();
            if (doc is null)
                return false;

            // Single-select, because one endpoint is pointed at exactly one file.
            var dialog = CreateGrasshopperPicker(
                "Relink Grasshopper definition",
                false);
            if (dialog.ShowDialog(Application.Instance.MainForm) != DialogResult.Ok)
                return false;
            return RelinkEndpoint(
                doc,
                endpointId,
                dialog.FileName,
                ConfirmOwnershipReassignment);
        }

        public bool LocateEndpointActiveRhino(
            Guid endpointId,
            bool openAfterLocate = false)
        {
            var document = RequireSavedActiveRhino();
            if (document is null)
                return false;

            var dialog = CreateGrasshopperPicker(
                "Locate Grasshopper definition",
                false);
            if (dialog.ShowDialog(Application.Instance.MainForm) != DialogResult.Ok)
                return false;

            // Opening happens only when the relink succeeded and openAfterLocate is set. The &&
            // stops a failed relink from trying to open anything.
            return RelinkEndpoint(
                       document,
                       endpointId,
                       dialog.FileName,
                       ConfirmOwnershipReassignment)
                   && (!openAfterLocate ||
                       OpenEndpoint(document, endpointId));
        }

        /// <summary>
        /// Same flow as LocateEndpointActiveRhino with the path supplied. When the confirmation is
        /// null, any ownership conflict makes the relink fail.
        /// </summary>
        public bool LocateEndpoint(
            RhinoDoc document,
            Guid endpointId,
            string grasshopperPath,
            Func<OwnershipConflict, bool>? confirmOwnershipReassignment = null,
            bool openAfterLocate = false)
        {
            return RelinkEndpoint(
                       document,
                       endpointId,
                       grasshopperPath,
                       confirmOwnershipReassignment)
                   && (!openAfterLocate ||
                       OpenEndpoint(document, endpointId));
        }

        /// <summary>
        /// Errors are reported through ReportFailure, which also shows a message box, and the
        /// method returns false. The project must already carry metadata, because relinking never
        /// creates a project.
        /// </summary>
        public bool RelinkEndpoint(RhinoDoc document, Guid endpointId, string grasshopperPath, Func<OwnershipConflict, bool>? confirmOwnershipReassignment = null)
        {
            try
            {
                EnsureSaved(document);
                if (!EmbeddedMetadata.TryReadProject(document, out var currentProject)) throw new InvalidOperationException("The Rhino project has no RGLink metadata.");
                // Promoting refreshes the stored model path and marks the project linked, so a
                // moved model records its new location.
                var project = PromoteProject(currentProject, document.Path);
                // The endpoint's current record is kept so the old definition's reference can be
                // cleared after the new link is saved.
                var previous = project.GetEndpoint(endpointId);
                var path = Path.GetFullPath(grasshopperPath);
                EnsureGrasshopperFile(path);
                using var target = OpenGrasshopperForMetadata(path);
                var previousReferenceExisted = EmbeddedMetadata.TryReadReference(target.Document, out var priorReference);
                // Passing the endpoint id makes a file that references this project through a
                // different endpoint count as a conflict that needs confirmation.
                var conflict = EnsureOwnership(project, path, target.Document, confirmOwnershipReassignment, endpointId);
                var nextProject = project.RelinkEndpoint(endpointId,
                    path);
                EmbeddedMetadata.WriteReference(target.Document,
                    nextProject.CreateReference(endpointId));
                // Same ordering as when adding: the definition is saved first, and a failure rolls
                // back the in-memory reference before any Rhino metadata changes.
                if (!target.Save())
                {
                    RestoreReference(target.Document, previousReferenceExisted,
                        priorReference);
                    throw new InvalidOperationException("Could not save Grasshopper metadata.");
                }
                EmbeddedMetadata.WriteProject(document, nextProject);
                _cache.Upsert(nextProject);
                if (conflict is not null) RemoveEndpointFromOpenFormerOwner(conflict);
                // The old definition loses its reference only when the path truly changed;
                // relinking to the same file would otherwise erase the reference just written. The
                // new link already stands, so a failure to clear the old file is reported without
                // failing the relink.
                if (!PathResolver.Equal(previous.GrasshopperPath,
                        path))
                    try { ClearGrasshopperReference(project.ProjectId, endpointId, document.Path, previous); }
                    catch (Exception exception) { ReportFailure("Could not clear the previous definition's link", exception); }
                RGLinkLog.Write($"Relinked endpoint {endpointId} in project {project.ProjectId}: {path}");
                NotifyStateChanged();
                return true;
            }
            catch (Exception exception)
            {
                ReportFailure("Relink failed", exception);
                return false;
            }
        }

        /// <summary>
        /// Does not require a saved model, and returns false quietly when the document has no
        /// project metadata. Only the project record changes; definition files are not touched.
        /// </summary>
        public bool SetEndpointAutoOpen(RhinoDoc document, Guid endpointId, bool autoOpen)
        {
            try
            {
                if (!EmbeddedMetadata.TryReadProject(document, out var project)) return false;
                project = project.SetEndpointAutoOpen(endpointId, autoOpen);
                EmbeddedMetadata.WriteProject(document, project);
                _cache.Upsert(project);
                RGLinkLog.Write($"Set endpoint {endpointId} auto-open to {autoOpen}.");
                NotifyStateChanged();
                return true;
            }
            catch (Exception exception) { ReportFailure("Could not update auto-open", exception); return false; }
        }

        /// <summary>
        /// The definition's reference is cleared first. If that save throws, the project record is
        /// left unchanged and the endpoint is still listed.
        /// </summary>
        public bool RemoveEndpoint(RhinoDoc document, Guid endpointId)
        {
            try
            {
                if (!EmbeddedMetadata.TryReadProject(document, out var project)) return false;
                var endpoint = project.GetEndpoint(endpointId);
                ClearGrasshopperReference(project.ProjectId, endpointId, document.Path, endpoint);
                project = project.RemoveEndpoint(endpointId);
                // Removing the last endpoint deletes the project metadata and its cache entry,
                // rather than keeping an empty project.
                if (project.Endpoints.Count == 0) { EmbeddedMetadata.DeleteProject(document); _cache.Remove(project.ProjectId); }
                else { EmbeddedMetadata.WriteProject(document, project); _cache.Upsert(project); }
                RGLinkLog.Write($"Removed endpoint {endpointId} from project {project.ProjectId}.");
                NotifyStateChanged();
                return true;
            }
            catch (Exception exception) { ReportFailure("Remove failed", exception); return false; }
        }

        /// <summary>
        /// Returns false when there is no active document.
        /// </summary>
        public bool RemoveEndpointActiveRhino(Guid endpointId) => RhinoDoc.ActiveDoc is { } doc && RemoveEndpoint(doc, endpointId);

        /// <summary>
        /// Returns true when the model has no project, so calling it twice is harmless. An
        /// exception from any definition stops the loop before the project metadata is deleted.
        /// Files already cleared stay cleared.
        /// </summary>
        public bool RemoveAll(RhinoDoc document)
        {
            try
            {
                if (!EmbeddedMetadata.TryReadProject(document, out var project)) return true;
                foreach (var endpoint in project.Endpoints)
                    ClearGrasshopperReference(project.ProjectId, endpoint.EndpointId, document.Path, endpoint);
                EmbeddedMetadata.DeleteProject(document);
                _cache.Remove(project.ProjectId);
                RGLinkLog.Write($"Removed all endpoints from project {project.ProjectId}.");
                NotifyStateChanged();
                return true;
            }
            catch (Exception exception) { ReportFailure("Remove all failed", exception); return false; }
        }

        public bool RemoveAllActiveRhino() => RhinoDoc.ActiveDoc is { } doc && RemoveAll(doc);
        /// <summary>
        /// Same as RemoveAllActiveRhino, kept under the older pairing name.
        /// </summary>
        public bool UnpairActiveRhino() => RhinoDoc.ActiveDoc is { } doc && RemoveAll(doc);

        /// <summary>
        /// A missing definition is only logged, with no dialog, and gives false. Otherwise opening
        /// is handed to the lifecycle helper.
        /// </summary>
        public bool OpenEndpoint(RhinoDoc document, Guid endpointId)
        {
            if (!EmbeddedMetadata.TryReadProject(document, out var project))
                return false;

            var endpoint = project.GetEndpoint(endpointId);
            var path = ResolveGrasshopperPath(document.Path, endpoint);
            if (path is null)
            {
                RGLinkLog.Write(
                    $"Endpoint {endpointId} is missing: {endpoint.GrasshopperPath}");
                return false;
            }

            return Lifecycle.OpenGrasshopper(path);
        }

        /// <summary>
        /// Ids are deduplicated, and the return value counts successful opens. For ids [a, a, b]
        /// where b's file is missing, a opens once and the result is 1.
        /// </summary>
        public int OpenEndpoints(RhinoDoc document, IEnumerable<Guid> endpointIds) => endpointIds.Distinct().Count(id => OpenEndpoint(document, id));
        public int OpenSelected(RhinoDoc document, IEnumerable<Guid> endpointIds) => OpenEndpoints(document, endpointIds);
        /// <summary>
        /// Returns 0 when the model has no project metadata.
        /// </summary>
        public int OpenAll(RhinoDoc document) => EmbeddedMetadata.TryReadProject(document, out var project) ? OpenEndpoints(document, project.Endpoints.Select(endpoint => endpoint.EndpointId)) : 0;
        /// <summary>
        /// Opens only the first endpoint, and gives false when there is no active document, project
        /// or endpoint.
        /// </summary>
        public bool OpenPairActiveRhino() => RhinoDoc.ActiveDoc is { } doc && EmbeddedMetadata.TryReadProject(doc, out var project) && project.Endpoints.Count > 0 && OpenEndpoint(doc, project.Endpoints[0].EndpointId);
        /// <summary>
        /// Starts the locate dialog for the first endpoint, without opening it afterwards.
        /// </summary>
        public bool LocateMissingPairActiveRhino() => RhinoDoc.ActiveDoc is { } doc && EmbeddedMetadata.TryReadProject(doc, out var project) && project.Endpoints.Count > 0 && LocateEndpointActiveRhino(project.Endpoints[0].EndpointId);
        /// <summary>
        /// Returns null when there is no active document or project. Otherwise it builds a text
        /// summary with one indented row per endpoint.
        /// </summary>
        public string? PairInfo()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || !EmbeddedMetadata.TryReadProject(doc, out var project)) return null;
            var rows = string.Join(Environment.NewLine, project.Endpoints.Select(endpoint => $"  {endpoint.EndpointId}: {endpoint.DisplayName} | {endpoint.State} | AutoOpen={endpoint.AutoOpen} | {endpoint.GrasshopperPath}"));
            return $"Project ID: {project.ProjectId}\nRhino: {project.RhinoPath}\nState: {project.State}\nEndpoints ({project.Endpoints.Count}):\n{rows}";
        }

        /// <summary>
        /// Lets other plugin code refresh the cache from a record it has read, without writing any
        /// metadata.
        /// </summary>
        internal void RecordProjectSnapshot(ProjectLinkRecord project)
            => _cache.Upsert(project);

        /// <summary>
        /// The path relative to the model is tried first, then the stored absolute path. If a model
        /// and its definition move together to a new folder, the relative path still resolves while
        /// the absolute one is stale. Null means neither file exists.
        /// </summary>
        internal static string? ResolveGrasshopperPath(
            string rhinoOwnerPath,
            GrasshopperEndpointRecord endpoint)
        {
            var relativePath = PathResolver.Resolve(
                rhinoOwnerPath,
                endpoint.GrasshopperRelativePath);
            if (!File.Exists(relativePath))
            {
                return File.Exists(endpoint.GrasshopperPath)
                    ? endpoint.GrasshopperPath
                    : null;
            }

            return relativePath;
        }

        /// <summary>
        /// Mirror of the Grasshopper lookup: the model path relative to the definition is tried
        /// first, then the stored absolute model path.
        /// </summary>
        internal static string? ResolveRhinoPath(
            string grasshopperOwnerPath,
            GrasshopperLinkReference reference)
        {
            var relativePath = reference.ResolveRhinoPath(
                grasshopperOwnerPath);
            if (File.Exists(relativePath))
                return relativePath;

            return File.Exists(reference.RhinoPath)
                ? reference.RhinoPath
                : null;
        }

        /// <summary>
        /// Same relative-then-absolute lookup for the older pair record.
        /// </summary>
        internal static string? ResolveGrasshopperPath(
            string rhinoOwnerPath,
            PairRecord record)
        {
            var relativePath = PathResolver.Resolve(rhinoOwnerPath, record.GrasshopperRelativePath);
            if (!File.Exists(relativePath))
                return File.Exists(record.GrasshopperPath) ? record.GrasshopperPath : null;
            return relativePath;
        }

        /// <summary>
        /// Finds the model from a pair record, relative to the definition first and then by
        /// absolute path.
        /// </summary>
        internal static string? ResolveRhinoPath(
            string grasshopperOwnerPath,
            PairRecord record)
        {
            var relativePath = PathResolver.Resolve(
                grasshopperOwnerPath,
                record.RhinoRelativePath);
            if (!File.Exists(relativePath))
                return File.Exists(record.RhinoPath) ? record.RhinoPath : null;
            return relativePath;
        }

        /// <summary>
        /// Returns null when the definition has no reference, or when it already belongs to this
        /// project (and to this endpoint, if one was given). Otherwise the conflict must be
        /// confirmed, or the method throws. The returned reference lets the caller remove the
        /// endpoint from its former owner once the new link is saved.
        /// </summary>
        GrasshopperLinkReference? EnsureOwnership(
            ProjectLinkRecord requestedProject,
            string grasshopperPath,
            GH_Document target,
            Func<OwnershipConflict, bool>? confirmation,
            Guid? requestedEndpointId = null)
        {
            if (!EmbeddedMetadata.TryReadReference(target, out var existing))
                return null;
            if (existing.ProjectId == requestedProject.ProjectId &&
                (requestedEndpointId is null ||
                 existing.EndpointId == requestedEndpointId.Value))
                return null;

            var conflict = new OwnershipConflict(
                grasshopperPath,
                existing.ProjectId,
                existing.RhinoPath,
                requestedProject.ProjectId,
                requestedProject.RhinoPath);
            if (confirmation is null || !confirmation(conflict))
            {
                throw new InvalidOperationException(
                    $"The Grasshopper definition is owned by Rhino project '{existing.RhinoPath}'. " +
                    "Explicit reassignment was not confirmed.");
            }
            RGLinkLog.Write(
                $"Ownership reassignment confirmed for '{grasshopperPath}' from project {existing.ProjectId} to {requestedProject.ProjectId}.");
            return existing;
        }

        /// <summary>
        /// Acts only when the former owner's model is currently open. A closed former owner keeps
        /// the endpoint in its own metadata. The first open document with a matching project id is
        /// used.
        /// </summary>
        void RemoveEndpointFromOpenFormerOwner(GrasshopperLinkReference existing)
        {
            var document = RhinoDoc.OpenDocuments()
                .FirstOrDefault(candidate => EmbeddedMetadata.TryReadProject(candidate, out var project) && project.ProjectId == existing.ProjectId);
            if (document is null || !EmbeddedMetadata.TryReadProject(document, out var formerProject)) return;
            // Nothing to do if that project no longer lists the endpoint.
            if (!formerProject.Endpoints.Any(e => e.EndpointId == existing.EndpointId)) return;
            formerProject = formerProject.RemoveEndpoint(existing.EndpointId);
            // Same rule as RemoveEndpoint: an emptied project has its metadata and cache entry
            // deleted.
            if (formerProject.Endpoints.Count == 0) { EmbeddedMetadata.DeleteProject(document); _cache.Remove(formerProject.ProjectId); }
            else { EmbeddedMetadata.WriteProject(document, formerProject); _cache.Upsert(formerProject); }
            RGLinkLog.Write($"Removed reassigned endpoint {existing.EndpointId} from open former owner {existing.ProjectId}.");
        }

        /// <summary>
        /// Only an explicit Yes confirms. Closing the dialog counts as a refusal.
        /// </summary>
        static bool ConfirmOwnershipReassignment(OwnershipConflict conflict)
        {
            return MessageBox.Show(
                $"This Grasshopper definition is already owned by:\n{conflict.ExistingRhinoPath}\n\n" +
                $"Reassign it to:\n{conflict.RequestedRhinoPath}?\n\n" +
                "The previous link will no longer own this definition.",
                "RGLink — Confirm Reassignment",
                MessageBoxButtons.YesNo,
                MessageBoxType.Warning,
                MessageBoxDefaultButton.Default) == DialogResult.Yes;
        }

        /// <summary>
        /// Does nothing when the file cannot be found, or when its reference now names another
        /// project or endpoint. That way a definition already reassigned elsewhere keeps its new
        /// owner. It throws only if saving the cleared file fails.
        /// </summary>
        static void ClearGrasshopperReference(Guid projectId, Guid endpointId, string rhinoOwnerPath, GrasshopperEndpointRecord endpoint)
        {
            var path = ResolveGrasshopperPath(rhinoOwnerPath, endpoint);
            if (path is null)
                return;
            using var target = OpenGrasshopperForMetadata(path);
            if (!EmbeddedMetadata.TryReadReference(target.Document, out var reference) ||
                reference.ProjectId != projectId ||
                reference.EndpointId != endpointId)
                return;
            EmbeddedMetadata.DeleteReference(target.Document);
            if (!target.Save())
                throw new InvalidOperationException("Could not save Grasshopper metadata while removing the link.");
        }

        /// <summary>
        /// Rolls an in-memory definition back: the earlier reference is rewritten, or the one just
        /// written is deleted if there was none before.
        /// </summary>
        static void RestoreReference(
            GH_Document document,
            bool hadReference,
            GrasshopperLinkReference priorReference)
        {
            if (hadReference)
                EmbeddedMetadata.WriteReference(document, priorReference);
            else
                EmbeddedMetadata.DeleteReference(document);
        }

        /// <summary>
        /// Returns a copy with the model path made absolute, the state set to linked and the
        /// modified time stamped now. The input record is not changed.
        /// </summary>
        static ProjectLinkRecord PromoteProject(ProjectLinkRecord project, string rhinoPath)
            => project with
        {
            RhinoPath = Path.GetFullPath(rhinoPath),
            State = PairState.Linked,
            ModifiedUtc = DateTimeOffset.UtcNow,
        };

        /// <summary>
        /// The filter admits .gh and .ghx files, the same extensions EnsureGrasshopperFile accepts.
        /// </summary>
        static OpenFileDialog CreateGrasshopperPicker(string title, bool multiSelect)
        {
            return new OpenFileDialog
            {
                Title = title,
                MultiSelect = multiSelect,
                Filters = { new FileFilter("Grasshopper", ".gh", ".ghx") },
            };
        }

        /// <summary>
        /// Shows the same save prompt when there is no active document as when the model is
        /// unsaved, and returns null in both cases.
        /// </summary>
        static RhinoDoc? RequireSavedActiveRhino()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is not null && !string.IsNullOrWhiteSpace(doc.Path)) return doc;
            MessageBox.Show("Save the Rhino model before managing RGLink endpoints.", "RGLink", MessageBoxType.Information);
            return null;
        }

        /// <summary>
        /// The throwing form, for non-dialog callers. Their catch blocks turn it into an error
        /// entry or a false result.
        /// </summary>
        static void EnsureSaved(RhinoDoc document)
        {
            if (string.IsNullOrWhiteSpace(document.Path)) throw new InvalidOperationException("Save the Rhino model before managing RGLink endpoints.");
        }

        /// <summary>
        /// The extension is checked ignoring case, so "Design.GHX" passes. The extension is checked
        /// before existence, so a wrong type is reported even for a missing file.
        /// </summary>
        static void EnsureGrasshopperFile(string path)
        {
            var extension = Path.GetExtension(path);
            if (!string.Equals(extension, ".gh", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".ghx", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Grasshopper endpoint must be .gh or .ghx.", nameof(path));
            if (!File.Exists(path)) throw new FileNotFoundException("Grasshopper definition was not found.", path);
        }

        /// <summary>
        /// Joins all batch errors into one message, one per line, and stays silent when there are
        /// none.
        /// </summary>
        static void ShowBatchErrors(LinkBatchResult result)
        {
            if (result.Errors.Count > 0) MessageBox.Show(string.Join(Environment.NewLine, result.Errors), "RGLink", MessageBoxType.Information);
        }

        /// <summary>
        /// Writes to the Rhino command line and the log, then shows a message box. This means
        /// non-dialog callers also produce a dialog on failure.
        /// </summary>
        static void ReportFailure(string operation, Exception exception)
        {
            RhinoApp.WriteLine($"[RGLink] {operation}: {exception.Message}");
            RGLinkLog.Write($"{operation}.", exception);
            MessageBox.Show(exception.Message, "RGLink", MessageBoxType.Information);
        }

        /// <summary>
        /// A definition already open in the document server is edited in place and not owned, so
        /// disposal leaves it open. Otherwise the file is loaded from disk, and the handle owns
        /// that copy. A failed load throws.
        /// </summary>
        static GrasshopperMetadataEndpoint OpenGrasshopperForMetadata(string path)
        {
            if (Instances.IsDocumentServer)
            {
                var index = Instances.DocumentServer.IndexOf(path);
                if (index >= 0) return new GrasshopperMetadataEndpoint(Instances.DocumentServer[index], path, false);
            }
            var io = new GH_DocumentIO();
            if (!io.Open(path)) throw new InvalidOperationException("Could not open Grasshopper definition.");
            return new GrasshopperMetadataEndpoint(io.Document!, path, true);
        }

        /// <summary>
        /// Pairs a definition with the path it is saved back to, and records whether disposing
        /// should close it.
        /// </summary>
        sealed class GrasshopperMetadataEndpoint : IDisposable
        {
            readonly string _path;
            readonly bool _ownsDocument;

            internal GrasshopperMetadataEndpoint(GH_Document document, string path, bool ownsDocument)
            {
                Document = document;
                _path = path;
                _ownsDocument = ownsDocument;
            }

            internal GH_Document Document { get; }
            /// <summary>
            /// Saves quietly to the original path, which also writes back definitions that were
            /// already open on the canvas.
            /// </summary>
            internal bool Save() => new GH_DocumentIO(Document).SaveQuiet(_path);
            /// <summary>
            /// Only definitions loaded for metadata editing are disposed. Open canvases stay alive.
            /// </summary>
            public void Dispose() { if (_ownsDocument) Document.Dispose(); }
        }
    }
}
