// Stand-in for Grasshopper (namespaces Grasshopper, Grasshopper.Kernel, Grasshopper.Plugin): the
// document server that its `Grasshopper` command creates, documents with their value tables and
// file paths, and their reading and writing. A definition file is this stand-in's plain JSON of
// the value table, not GH_Archive.
using System.Collections;
using System.Text.Json;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        /// <summary>Null until Grasshopper is started.</summary>
        public static GH_DocumentServer DocumentServer { get; internal set; } = null!;
        public static bool IsDocumentServer => DocumentServer is not null;
    }
}

namespace Grasshopper.Kernel
{
    public delegate void GH_DocumentServerEventHandler(GH_DocumentServer sender, GH_Document document);

    public delegate void GH_DocFilePathEventHandler(object sender, GH_DocFilePathEventArgs e);

    public sealed class GH_DocFilePathEventArgs(GH_Document document, string oldFilePath, string newFilePath) : EventArgs
    {
        public GH_Document Document { get; } = document;
        public string OldFilePath { get; } = oldFilePath;
        public string NewFilePath { get; } = newFilePath;
    }

    /// <summary>The open documents, the active one first.</summary>
    public sealed class GH_DocumentServer : IEnumerable<GH_Document>
    {
        readonly List<GH_Document> _documents = new();

        public event GH_DocumentServerEventHandler? DocumentAdded;
        public event GH_DocumentServerEventHandler? DocumentRemoved;

        public GH_Document this[int index] => _documents[index];

        public int IndexOf(string path) => _documents.FindIndex(document => document.FilePath.Length > 0 &&
            string.Equals(Path.GetFullPath(document.FilePath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));

        internal void AddDocument(GH_Document document)
        {
            _documents.Insert(0, document);
            // Unlike Grasshopper, which writes nothing to the console here, this stub prints each
            // added document's path, or the untitled wording, so the host's output shows the
            // opening.
            Console.WriteLine($"Grasshopper: opened {(document.FilePath.Length > 0 ? document.FilePath : "an untitled definition")}");
            DocumentAdded?.Invoke(this, document);
        }

        internal void RemoveDocument(GH_Document document)
        {
            if (_documents.Remove(document)) DocumentRemoved?.Invoke(this, document);
        }

        /// <summary>Brings the document to the front of the canvas.</summary>
        public void PromoteDocument(GH_Document document)
        {
            if (!_documents.Remove(document)) return;
            _documents.Insert(0, document);
            Console.WriteLine($"Grasshopper: brought {document.FilePath} forward");
        }

        public IEnumerator<GH_Document> GetEnumerator() => _documents.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class GH_ValueTable
    {
        internal readonly Dictionary<string, string> Values = new();
        /// <summary>
        /// This stub's value table holds strings only, while Grasshopper's own GH_ValueTable also
        /// has typed overloads of GetValue and SetValue, such as int, double and bool.
        /// </summary>
        public string GetValue(string name, string defaultValue) => Values.TryGetValue(name, out var value) ? value : defaultValue;
        public void SetValue(string name, string value) => Values[name] = value;
        public void DeleteValue(string name) => Values.Remove(name);
    }

    public sealed class GH_Document : IDisposable
    {
        string _filePath = "";

        public GH_ValueTable ValueTable { get; } = new();
        public bool IsModified { get; set; }
        public event GH_DocFilePathEventHandler? FilePathChanged;

        /// <summary>Empty while the definition is untitled; a change raises FilePathChanged.</summary>
        public string FilePath
        {
            get => _filePath;
            set
            {
                var old = _filePath;
                _filePath = value;
                if (old != value) FilePathChanged?.Invoke(this, new GH_DocFilePathEventArgs(this, old, value));
            }
        }

        public void Dispose() => FilePathChanged = null;
    }

    public sealed class GH_DocumentIO
    {
        public GH_DocumentIO() { }
        public GH_DocumentIO(GH_Document document) => Document = document;

        public GH_Document? Document { get; private set; }

        /// <summary>False for a missing file or one that is not a definition.</summary>
        public bool Open(string path)
        {
            try
            {
                var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                if (values is null) return false;
                var document = new GH_Document { FilePath = Path.GetFullPath(path) };
                foreach (var (name, value) in values) document.ValueTable.SetValue(name, value);
                Document = document;
                return true;
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return false; }
        }

        public bool SaveQuiet(string path)
        {
            try
            {
                File.WriteAllText(path, JsonSerializer.Serialize(Document!.ValueTable.Values));
                Document.IsModified = false;
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        }
    }
}

namespace Grasshopper.Plugin
{
    public sealed class GH_RhinoScriptInterface
    {
        /// <summary>Reads the file and adds it to the running document server.</summary>
        public bool OpenDocument(string filename)
        {
            var io = new GH_DocumentIO();
            if (!Instances.IsDocumentServer || !io.Open(filename)) return false;
            Instances.DocumentServer.AddDocument(io.Document!);
            return true;
        }
    }
}
