// Stand-in for RhinoCommon (the CAD host's API): the objects of a document, with lookup, selection and undo records.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        /// <summary>A snapshot of the objects, in the order they were added.</summary>
        public IEnumerator<RhinoObject> GetEnumerator()
        {
            RhinoObject[] snapshot;
            lock (this) snapshot = _objects.ToArray();
            return ((IEnumerable<RhinoObject>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>The object with this id, or null.</summary>
        public RhinoObject Find(Guid objectId) => FindId(objectId);

        /// <summary>The object with this id, or null.</summary>
        public RhinoObject FindId(Guid id)
        {
            lock (this) return _objects.FirstOrDefault(o => o.Id == id);
        }

        /// <summary>
        /// The selected objects; lights only with <paramref name="includeLights"/>, and the selected
        /// grips of objects whose grips are on only with <paramref name="includeGrips"/>.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        {
            var result = new List<RhinoObject>();
            lock (this)
            {
                foreach (var obj in _objects)
                {
                    if (obj.Selected && (includeLights || obj.ObjectType != ObjectType.Light))
                        result.Add(obj);
                    if (includeGrips)
                        result.AddRange(obj.GetGrips()?.Where(g => g.Selected) ?? Enumerable.Empty<GripObject>());
                }
            }
            return result;
        }

        /// <summary>
        /// Replaces the attributes of an object of this document with a copy of
        /// <paramref name="newAttributes"/>, as one undoable change. False when the object is not in
        /// this document or an argument is null.
        /// </summary>
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null)
                return false;
            lock (this)
            {
                if (!_objects.Contains(obj))
                    return false;
                var old = obj.Attributes;
                obj.SetAttributes(newAttributes);
                _doc.PushUndo(() => obj.SetAttributes(old));
            }
            return true;
        }

        internal int Count
        {
            get { lock (this) return _objects.Count; }
        }

        /// <summary>Adds an object holding <paramref name="geometry"/>, as one undoable change; returns its id.</summary>
        internal Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var obj = new RhinoObject(_doc, Guid.NewGuid(), geometry, attributes);
            lock (this)
            {
                _objects.Add(obj);
                _doc.PushUndo(() => _objects.Remove(obj));
            }
            return obj.Id;
        }

        /// <summary>Adds an object read from a file, with its stored id; not undoable.</summary>
        internal RhinoObject AddFromFile(Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            var obj = new RhinoObject(_doc, id, geometry, attributes);
            lock (this)
            {
                if (_objects.Any(o => o.Id == id))
                    throw new InvalidOperationException($"Duplicate object id {id}.");
                _objects.Add(obj);
            }
            return obj;
        }

        /// <summary>Deletes an object, as one undoable change; false when no object has that id.</summary>
        internal bool Delete(Guid id)
        {
            RhinoObject obj;
            bool wasSelected;
            lock (this)
            {
                int at = _objects.FindIndex(o => o.Id == id);
                if (at < 0)
                    return false;
                obj = _objects[at];
                wasSelected = obj.Selected || obj.GetSelectedSubObjects() != null;
                _objects.RemoveAt(at);
                _doc.PushUndo(() => _objects.Insert(Math.Min(at, _objects.Count), obj));
            }
            if (wasSelected)
                RhinoDoc.RaiseSelection(_doc, new[] { obj }, selected: false);
            return true;
        }

        /// <summary>Selects or deselects one object, as one undoable change; false when nothing changed.</summary>
        internal bool Select(Guid id, bool select)
        {
            RhinoObject obj;
            lock (this)
            {
                obj = _objects.FirstOrDefault(o => o.Id == id);
                if (obj == null || obj.Selected == select)
                    return false;
                obj.Selected = select;
                _doc.PushUndo(() => obj.Selected = !select);
            }
            RhinoDoc.RaiseSelection(_doc, new[] { obj }, select);
            return true;
        }

        /// <summary>Selects every unselected object, as one undoable change; returns how many.</summary>
        internal int SelectAll()
        {
            RhinoObject[] changed;
            lock (this)
            {
                changed = _objects.Where(o => !o.Selected).ToArray();
                if (changed.Length == 0)
                    return 0;
                foreach (var obj in changed)
                    obj.Selected = true;
                _doc.PushUndo(() => { foreach (var obj in changed) obj.Selected = false; });
            }
            RhinoDoc.RaiseSelection(_doc, changed, selected: true);
            return changed.Length;
        }

        /// <summary>
        /// Deselects every object, its selected parts and its selected grips, as one undoable change;
        /// returns how many objects were affected. Raises the deselect-all event when any was.
        /// </summary>
        internal int UnselectAll()
        {
            int count = 0;
            lock (this)
            {
                var restore = new List<Action>();
                foreach (var obj in _objects)
                {
                    bool touched = false;
                    if (obj.Selected)
                    {
                        obj.Selected = false;
                        restore.Add(() => obj.Selected = true);
                        touched = true;
                    }
                    var parts = obj.GetSelectedSubObjects();
                    if (parts != null)
                    {
                        obj.ClearSubObjectSelection();
                        restore.Add(() => { foreach (var p in parts) obj.SetSubObjectSelected(p, true); });
                        touched = true;
                    }
                    foreach (var grip in obj.GetGrips()?.Where(g => g.Selected) ?? Enumerable.Empty<GripObject>())
                    {
                        grip.Selected = false;
                        restore.Add(() => grip.Selected = true);
                        touched = true;
                    }
                    if (touched)
                        count++;
                }
                if (count == 0)
                    return 0;
                _doc.PushUndo(() => { foreach (var undo in restore) undo(); });
            }
            RhinoDoc.RaiseDeselectAll(_doc, count);
            return count;
        }

        /// <summary>Selects or deselects one part of an object, as one undoable change; false when nothing changed.</summary>
        internal bool SelectSubObject(Guid id, ComponentIndex part, bool select)
        {
            RhinoObject obj;
            lock (this)
            {
                obj = _objects.FirstOrDefault(o => o.Id == id);
                if (obj == null || !obj.SetSubObjectSelected(part, select))
                    return false;
                _doc.PushUndo(() => obj.SetSubObjectSelected(part, !select));
            }
            RhinoDoc.RaiseSelection(_doc, new[] { obj }, select);
            return true;
        }

        /// <summary>Selects or deselects a grip of an object whose grips are on, as one undoable change.</summary>
        internal bool SelectGrip(GripObject grip, bool select)
        {
            lock (this)
            {
                if (grip == null || !_objects.Contains(grip.Owner) || grip.Owner.GetGrips()?.Contains(grip) != true || grip.Selected == select)
                    return false;
                grip.Selected = select;
                _doc.PushUndo(() => grip.Selected = !select);
            }
            RhinoDoc.RaiseSelection(_doc, new RhinoObject[] { grip }, select);
            return true;
        }

        /// <summary>Undo support: the table's lock, so one undo record runs atomically.</summary>
        internal object SyncRoot => this;
    }
}
