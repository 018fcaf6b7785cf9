// Stand-in for RhinoCommon's documents (namespace Rhino): several open at once, one active, with
// their events. A model file is this stand-in's plain JSON of the document's string table, not openNURBS.
using System.Text.Json;

namespace Rhino;

public class DocumentEventArgs : EventArgs
{
    public RhinoDoc? Document { get; init; }
}

public sealed class DocumentOpenEventArgs : DocumentEventArgs
{
    public string FileName { get; init; } = "";
    public bool Merge { get; init; }
    public bool Reference { get; init; }
}

public sealed class DocumentSaveEventArgs : DocumentEventArgs
{
    public string FileName { get; init; } = "";
    public bool ExportSelected { get; init; }
}

/// <summary>The document's string table, the only part of a model this stand-in keeps.</summary>
public sealed class StringTable
{
    internal readonly Dictionary<string, string> Values = new();
    public string? GetValue(string key) => Values.TryGetValue(key, out var value) ? value : null;
    public void SetString(string key, string value) => Values[key] = value;
    public void Delete(string key) => Values.Remove(key);
}

public sealed class RhinoDoc
{
    static readonly List<RhinoDoc> Documents = new();
    static uint _lastSerialNumber;

    public static RhinoDoc? ActiveDoc { get; private set; }
    public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
    public static event EventHandler<DocumentEventArgs>? ActiveDocumentChanged;
    public static event EventHandler<DocumentSaveEventArgs>? BeginSaveDocument;
    public static event EventHandler<DocumentSaveEventArgs>? EndSaveDocument;

    /// <summary>Empty while the model is untitled.</summary>
    public string Path { get; private set; } = "";
    public StringTable Strings { get; } = new();
    public bool Modified { get; set; }
    public uint RuntimeSerialNumber { get; } = ++_lastSerialNumber;

    public static RhinoDoc[] OpenDocuments() => Documents.ToArray();

    internal static RhinoDoc New()
    {
        var document = new RhinoDoc();
        Documents.Add(document);
        Activate(document);
        return document;
    }

    /// <summary>
    /// A model already open is made active and returned; a file that is not a model gives null.
    /// </summary>
    public static RhinoDoc? Open(string path, out bool wasAlreadyOpen)
    {
        path = System.IO.Path.GetFullPath(path);
        var open = Documents.FirstOrDefault(document => string.Equals(document.Path, path, StringComparison.OrdinalIgnoreCase));
        wasAlreadyOpen = open is not null;
        if (open is not null)
        {
            Activate(open);
            return open;
        }
        Dictionary<string, string>? values;
        try { values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)); }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return null; }
        if (values is null) return null;
        var opened = new RhinoDoc { Path = path };
        foreach (var (key, value) in values) opened.Strings.SetString(key, value);
        Documents.Add(opened);
        Activate(opened);
        EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs { Document = opened, FileName = path });
        return opened;
    }

    /// <summary>Raises BeginSaveDocument before the file is written, so what a handler writes is saved.</summary>
    internal void Save(string path)
    {
        var args = new DocumentSaveEventArgs { Document = this, FileName = System.IO.Path.GetFullPath(path) };
        BeginSaveDocument?.Invoke(this, args);
        File.WriteAllText(args.FileName, JsonSerializer.Serialize(Strings.Values));
        Path = args.FileName;
        Modified = false;
        EndSaveDocument?.Invoke(this, args);
    }

    internal void Close()
    {
        Documents.Remove(this);
        if (ActiveDoc == this) Activate(Documents.LastOrDefault());
    }

    internal static void CloseAll()
    {
        Documents.Clear();
        ActiveDoc = null;
    }

    static void Activate(RhinoDoc? document)
    {
        if (ActiveDoc == document) return;
        ActiveDoc = document;
        ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs { Document = document });
    }
}
