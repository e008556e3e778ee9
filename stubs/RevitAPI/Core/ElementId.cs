// Stand-in for the Revit API (not Revit's code): element ids and references to elements or their faces.
using System;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        private long _value;

        public ElementId(long value) { _value = value; }
        public ElementId(int value) { _value = value; }
        public ElementId(BuiltInCategory category) { _value = (long)category; }
        public ElementId(BuiltInParameter parameter) { _value = (long)parameter; }

        public long Value => _value;
        public int IntegerValue => (int)_value;

        public bool Equals(ElementId other) => other is not null && other._value == _value;
        public override bool Equals(object obj) => obj is ElementId o && Equals(o);
        public override int GetHashCode() => _value.GetHashCode();
        public int CompareTo(ElementId other) => _value.CompareTo(other?._value ?? long.MinValue);
        public override string ToString() => _value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>Reference to an element, or to one face/curve of its geometry (Kind + Index).</summary>
    public partial class Reference
    {
        private ElementId _elementId;
        internal string Kind;
        internal int Index;

        public Reference(Element element) : this(element.Id, "element", 0) { }
        internal Reference(ElementId elementId, string kind, int index) { _elementId = elementId; Kind = kind; Index = index; }

        public ElementId ElementId => _elementId;

        public string ConvertToStableRepresentation(Document document)
        {
            var el = document.GetElement(_elementId);
            // The layout here, the unique id then Kind then Index joined by colons, is this stub's
            // own and not the string Revit produces.
            return (el?.UniqueId ?? _elementId.ToString()) + ":" + Kind + ":" + Index;
        }
    }
}
