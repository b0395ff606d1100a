// Stand-in for Grasshopper (the CAD host's API): a document (a graph of objects) and its solver.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// A Grasshopper document. Its solver is synchronous: <see cref="NewSolution"/> recomputes every
    /// object, each after the objects its inputs take data from, then raises <see cref="SolutionEnd"/>.
    /// </summary>
    public class GH_Document
    {
        public delegate void FilePathChangedEventHandler(object sender, GH_DocFilePathEventArgs e);

        public delegate void SolutionEndEventHandler(object sender, GH_SolutionEventArgs e);

        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private readonly object _solveLock = new object();
        private string _filePath;
        private bool _solving;
        private bool _solveAgain;
        private int _scheduled;

        public GH_Document()
        {
            DocumentID = Guid.NewGuid();
        }

        /// <summary>The document's identity; kept when the document is saved and opened again.</summary>
        public Guid DocumentID { get; internal set; }

        public string FilePath
        {
            get => _filePath;
            set
            {
                string old = _filePath;
                if (string.Equals(old, value, StringComparison.Ordinal)) return;
                _filePath = value;
                FilePathChanged?.Invoke(this, new GH_DocFilePathEventArgs(this, old, value));
            }
        }

        public event FilePathChangedEventHandler FilePathChanged;

        /// <summary>The file name without extension, or "unnamed" while the document has no file.</summary>
        public string DisplayName => string.IsNullOrEmpty(_filePath) ? "unnamed" : Path.GetFileNameWithoutExtension(_filePath);

        /// <summary>A disabled document does not solve.</summary>
        public bool Enabled { get; internal set; } = true;

        /// <summary>The top-level objects, in the order they were added.</summary>
        public IList<IGH_DocumentObject> Objects
        {
            get { lock (_objects) return _objects.ToList().AsReadOnly(); }
        }

        public event SolutionEndEventHandler SolutionEnd;

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, -1);

        /// <summary>Adds a top-level object at <paramref name="index"/> (appended when the index is outside the list).</summary>
        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (!(obj is GH_DocumentObject docObject)) return false;
            if (docObject.Document != null) return false;
            if (obj is IParamInternals param && param.Owner != null) return false;
            if (docObject.Attributes == null) docObject.CreateAttributes();
            lock (_objects)
            {
                if (index < 0 || index > _objects.Count) _objects.Add(obj);
                else _objects.Insert(index, obj);
            }
            docObject.Document = this;
            return true;
        }

        /// <summary>Removes a top-level object and every wire into and out of it.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool updateOthers)
        {
            if (obj == null) return false;
            lock (_objects)
            {
                if (!_objects.Contains(obj)) return false;
                _objects.Remove(obj);
            }
            foreach (var param in ParamsOf(obj))
            {
                foreach (var source in param.Sources) param.RemoveSource(source);
                foreach (var recipient in param.Recipients) recipient.RemoveSource(param);
            }
            if (obj is GH_DocumentObject docObject) docObject.Document = null;
            if (obj is GH_ActiveObject active) active.ClearVolatileData();
            if (updateOthers) NewSolution(false);
            return true;
        }

        /// <summary>The object with that instance id; with <paramref name="topLevelOnly"/> false, component parameters too.</summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var obj in Objects)
            {
                if (obj.InstanceGuid == id) return obj;
                if (!topLevelOnly && obj is IGH_Component component)
                {
                    var param = component.Params.Input.Concat(component.Params.Output).FirstOrDefault(p => p.InstanceGuid == id);
                    if (param != null) return param;
                }
            }
            return null;
        }

        /// <summary>Runs a solution now, on the calling thread, then raises <see cref="SolutionEnd"/>.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (!Enabled) return;
            var watch = Stopwatch.StartNew();
            lock (_solveLock)
            {
                if (_solving)
                {
                    // Asked again from inside the running solution: solve once more when it ends.
                    _solveAgain = true;
                    return;
                }
                _solving = true;
                try
                {
                    int rounds = 0;
                    do
                    {
                        _solveAgain = false;
                        SolveAllObjects();
                    }
                    while (_solveAgain && ++rounds < 8);
                }
                finally
                {
                    _solving = false;
                }
            }
            watch.Stop();
            SolutionEnd?.Invoke(this, new GH_SolutionEventArgs(this, watch.Elapsed));
        }

        /// <summary>
        /// Runs a solution after <paramref name="delay"/> milliseconds: on the UI thread when an Eto
        /// application exists, else on a pool thread. Requests made while one is pending share it.
        /// </summary>
        public void ScheduleSolution(int delay)
        {
            if (!Enabled) return;
            if (Interlocked.Exchange(ref _scheduled, 1) == 1) return;
            Task.Delay(Math.Max(0, delay)).ContinueWith(_ =>
            {
                void Run()
                {
                    Interlocked.Exchange(ref _scheduled, 0);
                    try
                    {
                        NewSolution(false);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("Scheduled Grasshopper solution failed: " + ex.Message);
                    }
                }

                var app = Eto.Forms.Application.Instance;
                if (app != null) app.AsyncInvoke(Run);
                else Run();
            }, TaskScheduler.Default);
        }

        private void SolveAllObjects()
        {
            var order = Objects.OfType<GH_ActiveObject>().ToList();
            var state = new Dictionary<GH_ActiveObject, bool>();
            var recursive = new HashSet<GH_ActiveObject>();

            void Visit(GH_ActiveObject obj)
            {
                if (state.TryGetValue(obj, out bool done))
                {
                    if (!done) recursive.Add(obj);
                    return;
                }
                state[obj] = false;
                foreach (var input in obj.SolveInputs)
                {
                    foreach (var source in input.Sources)
                    {
                        var upstream = TopLevelOf(source);
                        if (upstream != null && upstream.Document == this) Visit(upstream);
                    }
                }
                try
                {
                    obj.ComputeData();
                }
                catch (Exception ex)
                {
                    obj.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                }
                state[obj] = true;
            }

            foreach (var obj in order) Visit(obj);
            foreach (var obj in recursive)
                obj.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This object is part of a recursive data stream");
        }

        private static GH_ActiveObject TopLevelOf(IGH_Param param)
        {
            if (param is IParamInternals internals && internals.Owner != null) return internals.Owner;
            return param as GH_ActiveObject;
        }

        internal static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj)
        {
            if (obj is IGH_Component component) return component.Params.Input.Concat(component.Params.Output).ToList();
            if (obj is IGH_Param param) return new[] { param };
            return Enumerable.Empty<IGH_Param>();
        }

        public override string ToString() => $"{DisplayName} ({DocumentID})";
    }
}
