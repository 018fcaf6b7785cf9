/*
 * Exercises the core link types directly: ProjectLinkRecord, GrasshopperLinkReference, the legacy
 * PairRecord, path comparison and resolution, the open guard, the pair index and the project
 * cache. Add, locate and save-as calls return records that the tests chain or compare with the one
 * they started from. The last two tests go back through the host to reach LinkService and the
 * panel settings.
 */
using RGLink.Core;
using RGLink.Plugin;
using Rhino;

namespace RGLink.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public sealed class RuleTests : HostTest
{
    [Fact]
    public void ProjectLinkRecord_RefusesDuplicatesWrongExtensionsAndUnknownEndpoints()
    {
        var record = ProjectLinkRecord.Create("/p/model.3dm").AddEndpoint("/p/defs/one.gh").AddEndpoint("/p/two.GHX");
        // /p/x/../defs/ONE.gh is the same file as /p/defs/one.gh once the path is normalised and
        // case is ignored, so it counts as a duplicate.
        Assert.Throws<InvalidOperationException>(() => record.AddEndpoint("/p/x/../defs/ONE.gh"));
        // Locating endpoint 2 onto endpoint 1's path is refused, while locating it onto its own
        // path succeeds.
        Assert.Throws<InvalidOperationException>(() => record.LocateEndpoint(record.Endpoints[1].EndpointId, "/p/defs/one.gh"));
        Assert.Equal("/p/two.GHX", record.LocateEndpoint(record.Endpoints[1].EndpointId, "/p/two.GHX").Endpoints[1].GrasshopperPath);
        // A bad extension throws ArgumentException, unlike a duplicate, which throws
        // InvalidOperationException. A .gh model path and a .3dm definition path are refused the
        // same way.
        Assert.Throws<ArgumentException>(() => record.AddEndpoint("/p/one.txt"));
        Assert.Throws<ArgumentException>(() => ProjectLinkRecord.Create("/p/model.gh"));
        Assert.Throws<KeyNotFoundException>(() => record.RemoveEndpoint(Guid.NewGuid()));
        Assert.Throws<ArgumentException>(() => PairRecord.Create("/p/model.3dm", "/p/one.3dm"));
    }

    [Fact]
    public void SaveAs_GivesNewIdsInheritedStateAndRelativePathsFromTheNewOwner()
    {
        var record = ProjectLinkRecord.Create("/p/model.3dm").AddEndpoint("/p/defs/one.gh");
        // The copy moves from /p to /q, so the stored relative path is recomputed from /q/copy.3dm
        // and becomes ../p/defs/one.gh.
        var copy = record.ForRhinoSaveAs("/q/copy.3dm");
        Assert.NotEqual(record.ProjectId, copy.ProjectId);
        Assert.NotEqual(record.Endpoints[0].EndpointId, copy.Endpoints[0].EndpointId);
        Assert.All([copy.State, copy.Endpoints[0].State], state => Assert.Equal(PairState.Inherited, state));
        Assert.Equal(Path.Combine("..", "p", "defs", "one.gh"), copy.Endpoints[0].GrasshopperRelativePath);
        // Inherited endpoints are left out of auto-open. The original record still resolves its
        // single endpoint.
        Assert.Empty(copy.GetAutoOpenEndpoints("/q/copy.3dm"));
        Assert.Equal("/p/defs/one.gh", record.GetAutoOpenEndpoints("/p/model.3dm").Single().ResolvedPath);
        // An unsaved model has no owner path: the stored absolute path is used.
        Assert.Equal("/p/defs/one.gh", record.GetAutoOpenEndpoints(null).Single().ResolvedPath);
        Assert.Equal("/p/defs/one.gh", record.ResolveEndpoints(null).Single().ResolvedPath);

        // The reference stores the model path relative to the definition. Resolving from
        // /r/copy.gh therefore yields /r/model.3dm, not /p/model.3dm.
        var reference = record.CreateReference(record.Endpoints[0].EndpointId).ForGrasshopperSaveAs("/p/copy.gh");
        Assert.Equal(PairState.Inherited, reference.State);
        Assert.Equal("model.3dm", reference.RhinoRelativePath);
        Assert.Equal("/r/model.3dm", reference.ResolveRhinoPath("/r/copy.gh"));
    }

    [Fact]
    public void Deserialize_RejectsBlankCorruptAndOldSchemaAndFallsBackToLegacy()
    {
        // Empty, whitespace-only and malformed JSON are rejected by all three readers.
        foreach (var json in new[] { "", "  ", "{not json" })
        {
            Assert.False(ProjectLinkRecord.TryDeserialize(json, out _));
            Assert.False(GrasshopperLinkReference.TryDeserialize(json, out _));
            Assert.False(PairRecord.TryDeserialize(json, out _));
        }
        var record = ProjectLinkRecord.Create("/p/model.3dm").AddEndpoint("/p/one.gh");
        var reference = record.CreateReference(record.Endpoints[0].EndpointId);
        Assert.True(ProjectLinkRecord.TryDeserialize(record.Serialize(), out var read));
        Assert.Equal(record.Endpoints, read!.Endpoints);
        Assert.True(GrasshopperLinkReference.TryDeserialize(reference.Serialize(), out var readReference));
        Assert.Equal(reference, readReference);
        // A schema 3 record relabelled as version 2 is rejected, whereas a real PairRecord below
        // is migrated.
        Assert.False(ProjectLinkRecord.TryDeserialize((record with { SchemaVersion = 2 }).Serialize(), out _));
        Assert.False(GrasshopperLinkReference.TryDeserialize((reference with { SchemaVersion = 2 }).Serialize(), out _));

        var legacy = PairRecord.Create("/p/model.3dm", "/p/one.gh");
        Assert.True(ProjectLinkRecord.TryDeserialize(legacy.Serialize(), out var migrated));
        // Migration reuses the pair id as both project id and endpoint id, and turns auto-open on.
        Assert.Equal((legacy.PairId, legacy.PairId, true), (migrated!.ProjectId, migrated.Endpoints.Single().EndpointId, migrated.Endpoints[0].AutoOpen));
        Assert.True(GrasshopperLinkReference.TryDeserialize(legacy.Serialize(), out var migratedReference));
        // The migrated reference's model path is relative to the definition. Both files sit in /p,
        // so it is just model.3dm.
        Assert.Equal((legacy.PairId, legacy.PairId, "model.3dm"), (migratedReference.ProjectId, migratedReference.EndpointId, migratedReference.RhinoRelativePath));
    }

    [Fact]
    public void PathResolver_RelativeWithSpacesResolvesBackAndEqualIgnoresCaseAndSeparator()
    {
        // Both folders sit under /p, so the relative path climbs one level. Spaces and # are kept
        // literally and resolve back unchanged.
        var relative = PathResolver.Relative("/p/my models/model.3dm", "/p/my defs/a b#1.gh");
        Assert.Equal(Path.Combine("..", "my defs", "a b#1.gh"), relative);
        Assert.Equal("/p/my defs/a b#1.gh", PathResolver.Resolve("/p/my models/model.3dm", relative));
        // Equality ignores case, ".." segments and a trailing separator, but differing extensions
        // stay distinct.
        Assert.True(PathResolver.Equal("/p/A.gh", "/p/x/../a.gh/"));
        Assert.False(PathResolver.Equal("/p/a.gh", "/p/a.ghx"));
    }

    [Fact]
    public void SessionOpenGuard_IsOneShotAndIgnoresCaseAndTrailingSeparator()
    {
        var guard = new SessionOpenGuard();
        // Expect records one path. Only a matching Consume returns true, and that use spends the
        // expectation.
        guard.Expect("/p/a.gh");
        Assert.False(guard.Consume("/p/b.gh"));
        Assert.True(guard.Consume("/P/A.GH/"));
        Assert.False(guard.Consume("/p/a.gh"));
    }

    [Fact]
    public void PairIndex_ConflictsOnEitherEndAndReplacesById()
    {
        var index = new PairIndex();
        var pair = PairRecord.Create("/p/model.3dm", "/p/a.gh");
        index.Add(pair);
        // A conflict arises when either the model path, compared without case, or the definition
        // path is already in the index.
        Assert.True(index.HasConflict("/p/MODEL.3dm", "/p/other.gh"));
        Assert.True(index.HasConflict("/p/other.3dm", "/p/a.gh"));
        Assert.False(index.HasConflict("/p/other.3dm", "/p/other.gh"));
        // Adding a record with the same pair id replaces the earlier one, so a.gh is no longer
        // found.
        index.Add(pair.ForLocatedGrasshopper("/p/model.3dm", "/p/b.gh"));
        Assert.Null(index.Find("/p/a.gh"));
        Assert.Equal(pair.PairId, index.Find("/p/b.gh")!.PairId);
        // After the Save As copy is added, a lookup by the original model path still returns the
        // original pair id.
        index.Add(pair.ForRhinoSaveAs("/p/copy.3dm"));
        Assert.Equal(pair.PairId, index.Find("/p/model.3dm")!.PairId);
    }

    [Fact]
    public void ProjectLinkCache_IgnoresACorruptFileReplacesItAndKeepsOneHintPerModel()
    {
        var cache = new ProjectLinkCache(PathOf("pairs.json"));
        // A corrupt cache file yields no project instead of an exception, and Upsert then writes
        // over it.
        File.WriteAllText(cache.FilePath, "{corrupt");
        var first = ProjectLinkRecord.Create(PathOf("model.3dm")).AddEndpoint(PathOf("one.gh"));
        Assert.Null(cache.FindProject(first.ProjectId));
        cache.Upsert(first);
        // Lookup by definition path ignores case.
        Assert.Equal(first.ProjectId, cache.FindGrasshopperOwner(PathOf("ONE.gh"))!.ProjectId);
        var second = ProjectLinkRecord.Create(PathOf("model.3dm"));
        // A second project for the same model path replaces the first one's entry, so only one
        // hint per model is kept.
        cache.Upsert(second);
        Assert.Null(cache.FindProject(first.ProjectId));
        cache.Remove(second.ProjectId);
        Assert.Null(cache.FindProject(second.ProjectId));
    }

    [Fact]
    public void LinkService_AddEndpointsRefusesAnOwnedDefinitionWithoutConfirmationAndCountsEachFile()
    {
        var (_, definitions) = Linked("one.gh");
        Run("New");
        Model("second.3dm");
        // Without a confirmation callback the owned definition is refused: nothing is added and
        // Succeeded is false.
        var refused = LinkService.Instance.AddEndpoints(RhinoDoc.ActiveDoc!, definitions);
        Assert.Equal((0, false), (refused.AddedCount, refused.Succeeded));
        Assert.Contains("Explicit reassignment was not confirmed", refused.Errors.Single());
        // With a callback that always confirms, the owned definition is taken over and counted.
        // The empty entry and the missing file together leave exactly one error, which still makes
        // Succeeded false.
        var mixed = LinkService.Instance.AddEndpoints(RhinoDoc.ActiveDoc!, [.. definitions, "", PathOf("gone.gh")], _ => true);
        Assert.Equal((1, 1, false), (mixed.AddedCount, mixed.Errors.Count, mixed.Succeeded));
        Assert.Equal(LinkService.Instance.GetActiveProject()!.ProjectId, Reference(definitions[0])!.ProjectId);
    }

    [Fact]
    public void Settings_PreventDuplicatesAndBrokenLinkWarningsGovernTheirBehaviour()
    {
        var (model, definitions) = Linked("one.gh");
        Run("Close");
        File.Move(definitions[0], PathOf("moved.gh"));
        // While broken-link warnings are on, opening the model reports the moved definition as
        // missing. Clicking the setting turns the warnings off.
        Assert.Contains("[RGLink] Linked Grasshopper definition is missing: " + definitions[0], Run("Open " + model));
        Run("RGLinkPanel");
        Run("PanelClick Broken-link warnings");
        Run("Close");
        Assert.DoesNotContain("is missing", Run("Open " + model));

        File.Move(PathOf("moved.gh"), definitions[0]);
        // Duplicate prevention is on at first, so the second open is ignored. After it is switched
        // off, a third open opens the definition again.
        Run("RGLinkOpen", "1");
        Run("RGLinkOpen", "1");
        Assert.Equal(1, OpenCount(definitions[0]));
        Run("PanelClick Prevent duplicate opening");
        Run("RGLinkOpen", "1");
        Assert.Equal(2, OpenCount(definitions[0]));

        File.Move(model, PathOf("moved.3dm"));
        // The model is moved away while warnings are still off, so nothing is printed. Once they
        // are back on, opening the definition reports the missing model.
        Assert.DoesNotContain("is missing", Run("GrasshopperOpen " + definitions[0]));
        Run("PanelClick Broken-link warnings");
        Assert.Contains("[RGLink] Linked Rhino model is missing: " + model, Run("GrasshopperOpen " + definitions[0]));
    }
}
