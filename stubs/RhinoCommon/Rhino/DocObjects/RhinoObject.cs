// Stand-in for RhinoCommon (the CAD host's API): an object in a document (geometry, attributes, selection state).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        private ObjectAttributes _attributes;
        private readonly List<ComponentIndex> _selectedSubObjects = new List<ComponentIndex>();
        private GripObject[] _grips;

        internal RhinoObject(RhinoDoc document, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = document;
            Id = id;
            Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
            _attributes = attributes?.Duplicate() ?? new ObjectAttributes();
        }

        private protected RhinoObject(RhinoDoc document, GeometryBase geometry)
        {
            Document = document;
            Id = Guid.NewGuid();
            Geometry = geometry;
            _attributes = new ObjectAttributes();
        }

        internal RhinoDoc Document { get; }

        /// <summary>Guards this object's state; it is read from timer threads as well as the UI thread.</summary>
        private protected object Sync => (object)Document?.Objects ?? this;

        public Guid Id { get; }

        public GeometryBase Geometry { get; }

        public virtual ObjectType ObjectType => Geometry.ObjectType;

        /// <summary>
        /// A copy of the object's attributes; changes reach the object only through
        /// <see cref="Tables.ObjectTable.ModifyAttributes"/>.
        /// </summary>
        public ObjectAttributes Attributes
        {
            get { lock (Sync) return _attributes.Duplicate(); }
        }

        internal void SetAttributes(ObjectAttributes attributes)
        {
            lock (Sync) _attributes = attributes.Duplicate();
        }

        internal bool Selected { get; set; }

        /// <summary>
        /// 0 = not selected, 1 = selected; with <paramref name="checkSubObjects"/>, 3 when only some of
        /// its parts (sub-objects) are selected.
        /// </summary>
        public int IsSelected(bool checkSubObjects)
        {
            lock (Sync)
            {
                if (Selected) return 1;
                if (checkSubObjects && _selectedSubObjects.Count > 0) return 3;
                return 0;
            }
        }

        /// <summary>The selected parts of this object, or null when none is selected.</summary>
        public ComponentIndex[] GetSelectedSubObjects()
        {
            lock (Sync)
                return _selectedSubObjects.Count == 0 ? null : _selectedSubObjects.ToArray();
        }

        /// <summary>Selects or deselects one part of the object; false when nothing changed.</summary>
        internal bool SetSubObjectSelected(ComponentIndex part, bool select)
        {
            lock (Sync)
            {
                int at = _selectedSubObjects.FindIndex(c => c.ComponentIndexType == part.ComponentIndexType && c.Index == part.Index);
                if (select && at < 0 && part.ComponentIndexType != ComponentIndexType.InvalidType && part.Index >= 0)
                {
                    _selectedSubObjects.Add(part);
                    return true;
                }
                if (!select && at >= 0)
                {
                    _selectedSubObjects.RemoveAt(at);
                    return true;
                }
                return false;
            }
        }

        internal void ClearSubObjectSelection()
        {
            lock (Sync) _selectedSubObjects.Clear();
        }

        /// <summary>True while the object's grips (control points) are shown.</summary>
        public bool GripsOn
        {
            get { lock (Sync) return _grips != null; }
        }

        /// <summary>Shows or hides the grips: one grip per defining point of the geometry.</summary>
        internal void SetGripsOn(bool on)
        {
            lock (Sync)
            {
                if (!on)
                    _grips = null;
                else if (_grips == null)
                    _grips = Geometry.DefiningPoints.Select((p, i) => new GripObject(this, i, p)).ToArray();
            }
        }

        /// <summary>The grips while they are on, else null.</summary>
        public GripObject[] GetGrips()
        {
            lock (Sync) return _grips?.ToArray();
        }

        public override string ToString() => $"{ObjectType} {Id}";
    }

    public class GripObject : RhinoObject
    {
        internal GripObject(RhinoObject owner, int index, Point3d location)
            : base(owner.Document, new Point(location))
        {
            Owner = owner;
            Index = index;
        }

        internal RhinoObject Owner { get; }

        internal int Index { get; }

        public override ObjectType ObjectType => ObjectType.Grip;
    }
}
