// Stand-in for RhinoCommon (the CAD host's API): a document (objects, views, strings, undo) and the active-document events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class RhinoDoc
    {
        private static int _lastSerialNumber;
        private static volatile RhinoDoc _activeDoc;

        private readonly Stack<Action> _undo = new Stack<Action>();
        private volatile string _path;
        private volatile bool _isOpening;

        private RhinoDoc(string path)
        {
            RuntimeSerialNumber = (uint)Interlocked.Increment(ref _lastSerialNumber);
            _path = path;
            Objects = new ObjectTable(this);
            Views = new ViewTable(this);
            Strings = new StringTable();
        }

        /// <summary>The document the user works in, or null when none is open.</summary>
        public static RhinoDoc ActiveDoc => _activeDoc;

        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
        public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;

        /// <summary>The full path of the document's file; null while it has never been saved.</summary>
        public string Path => _path;

        /// <summary>The file name of the document, or null while it has never been saved.</summary>
        public string Name => _path == null ? null : System.IO.Path.GetFileName(_path);

        /// <summary>Unique to this document instance for the life of the process.</summary>
        public uint RuntimeSerialNumber { get; }

        /// <summary>True while the document is being read from its file.</summary>
        public bool IsOpening => _isOpening;

        public ObjectTable Objects { get; }

        public ViewTable Views { get; }

        public StringTable Strings { get; }

        /// <summary>True when the objects changed since the document was last opened or saved.</summary>
        internal bool Modified { get; private set; }

        /// <summary>Reverts the most recent change to the objects; false when there is nothing to undo.</summary>
        public bool Undo()
        {
            lock (Objects.SyncRoot)
            {
                if (_undo.Count == 0)
                    return false;
                _undo.Pop()();
                Modified = true;
                return true;
            }
        }

        /// <summary>Records how to revert a change just made to the objects (called under the table's lock).</summary>
        internal void PushUndo(Action revert)
        {
            lock (Objects.SyncRoot)
            {
                _undo.Push(revert);
                Modified = true;
            }
        }

        internal int UndoCount
        {
            get { lock (Objects.SyncRoot) return _undo.Count; }
        }

        // ---- host side: creating, opening, saving and activating documents ----

        /// <summary>
        /// A new empty document, made active. With a <paramref name="path"/>, it is saved there at once
        /// (so it counts as a saved document); without one it stays unsaved.
        /// </summary>
        internal static RhinoDoc Create(string path = null)
        {
            var doc = new RhinoDoc(null);
            SetActiveDoc(doc);
            if (path != null && !doc.SaveAs(path))
                throw new IOException($"Could not save the new document to '{path}'.");
            return doc;
        }

        /// <summary>
        /// Reads the document saved at <paramref name="path"/> and makes it active: the document is
        /// active and <see cref="IsOpening"/> while it is read, then <see cref="EndOpenDocument"/> is raised.
        /// </summary>
        internal static RhinoDoc Open(string path)
        {
            string fullPath = System.IO.Path.GetFullPath(path);
            string text = File.ReadAllText(fullPath);
            var doc = new RhinoDoc(fullPath) { _isOpening = true };
            SetActiveDoc(doc);
            try
            {
                DocumentFile.Read(doc, text);
            }
            finally
            {
                doc._isOpening = false;
            }
            doc.Modified = false;
            EndOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(doc, fullPath));
            return doc;
        }

        /// <summary>Opens the document at <paramref name="path"/>, or creates and saves a new one there when no file exists.</summary>
        internal static RhinoDoc OpenOrCreate(string path) =>
            File.Exists(path) ? Open(path) : Create(path);

        /// <summary>Makes <paramref name="doc"/> the active document (null: no document).</summary>
        internal static void SetActiveDoc(RhinoDoc doc) => _activeDoc = doc;

        /// <summary>Saves to the document's own file; false when it has none yet or writing fails.</summary>
        internal bool Save() => _path != null && SaveAs(_path);

        /// <summary>
        /// Writes the document to <paramref name="path"/>, which becomes its path, raising
        /// <see cref="BeginSaveDocument"/> before and <see cref="EndSaveDocument"/> after; false when writing fails.
        /// </summary>
        internal bool SaveAs(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            string fullPath = System.IO.Path.GetFullPath(path);
            BeginSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, fullPath));
            try
            {
                string dir = System.IO.Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                string temp = fullPath + ".tmp";
                File.WriteAllText(temp, DocumentFile.Write(this));
                File.Move(temp, fullPath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
            _path = fullPath;
            Modified = false;
            EndSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, fullPath));
            return true;
        }

        internal static void RaiseSelection(RhinoDoc doc, IEnumerable<RhinoObject> objects, bool selected)
        {
            var args = new RhinoObjectSelectionEventArgs(doc, objects, selected);
            if (selected)
                SelectObjects?.Invoke(doc, args);
            else
                DeselectObjects?.Invoke(doc, args);
        }

        internal static void RaiseDeselectAll(RhinoDoc doc, int count) =>
            DeselectAllObjects?.Invoke(doc, new RhinoDeselectAllObjectsEventArgs(doc, count));

        public override string ToString() => Name ?? "Untitled";
    }
}
