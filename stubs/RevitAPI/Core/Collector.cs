// Stand-in for the Revit API (not Revit's code): FilteredElementCollector and the element filters
// the add-in uses; they really filter the document's elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class ElementFilter
    {
        internal abstract bool Passes(Element e);
        public bool PassesFilter(Element e) => Passes(e);
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        private readonly long _cat; private readonly bool _inverted;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) { _cat = (long)category; _inverted = inverted; }
        public ElementCategoryFilter(ElementId categoryId) { _cat = categoryId.Value; }
        internal override bool Passes(Element e) => (e.CategoryIdValue == _cat) != _inverted;
    }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        internal override bool Passes(Element e) => _type.IsInstanceOfType(e);
    }

    public partial class ElementOwnerViewFilter : ElementFilter
    {
        private readonly long _view;
        public ElementOwnerViewFilter(ElementId viewId) { _view = viewId.Value; }
        internal override bool Passes(Element e) => e.OwnerViewIdValue == _view;
    }

    public partial class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool _inverted;
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) { _inverted = inverted; }
        internal override bool Passes(Element e) => e.IsTypeElement != _inverted;
    }

    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _doc;
        private readonly View _view;
        private readonly List<Func<Element, bool>> _tests = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { _doc = document; }
        /// <summary>Elements visible in the view: those it owns, and the model elements it shows.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _doc = document;
            _view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _tests.Add(e => !e.IsTypeElement && e.IdValue != _view.IdValue && _view.Shows(e));
        }
        public FilteredElementCollector(Document document, ICollection<ElementId> ids)
        {
            _doc = document;
            var set = new HashSet<long>(ids.Select(i => i.Value));
            _tests.Add(e => set.Contains(e.IdValue));
        }

        public FilteredElementCollector OfClass(Type type) { _tests.Add(e => type.IsInstanceOfType(e)); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory bic) { _tests.Add(e => e.CategoryIdValue == (long)bic); return this; }
        public FilteredElementCollector OfCategoryId(ElementId id) { _tests.Add(e => e.CategoryIdValue == id.Value); return this; }
        public FilteredElementCollector WhereElementIsElementType() { _tests.Add(e => e.IsTypeElement); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _tests.Add(e => !e.IsTypeElement); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { _tests.Add(filter.Passes); return this; }
        public FilteredElementCollector Excluding(ICollection<ElementId> ids)
        {
            var set = new HashSet<long>(ids.Select(i => i.Value));
            _tests.Add(e => !set.Contains(e.IdValue));
            return this;
        }

        /// <summary>
        /// With no filter added, this stub lists every element that is not hidden, unlike Revit,
        /// which throws InvalidOperationException when a collector with no filter is read.
        /// </summary>
        private IEnumerable<Element> Matches() => _doc.Elements.ToList().Where(e => !e.Hidden && _tests.All(t => t(e)));

        public IList<Element> ToElements() => Matches().ToList();
        public ICollection<ElementId> ToElementIds() => Matches().Select(e => e.Id).ToList();
        public Element FirstElement() => Matches().FirstOrDefault();
        public ElementId FirstElementId() => Matches().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => Matches().Count();
        public IEnumerator<Element> GetEnumerator() => Matches().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Element
    {
        /// <summary>Internal bookkeeping elements (not listed by collectors).</summary>
        internal virtual bool Hidden => false;
    }

    public partial class View : Element
    {
        internal List<long> HiddenIds = new List<long>();
        internal List<long> HiddenCategoryIds = new List<long>();

        /// <summary>Whether the view shows the element: what it owns, and model elements not hidden in it.</summary>
        internal virtual bool Shows(Element e)
        {
            if (HiddenIds.Contains(e.IdValue) || HiddenCategoryIds.Contains(e.CategoryIdValue)) return false;
            if (e.OwnerViewIdValue >= 0) return e.OwnerViewIdValue == IdValue;
            return ShowsModel(e);
        }
        /// <summary>Model elements a view of this kind shows (views narrow it by level or crop).</summary>
        internal virtual bool ShowsModel(Element e) => !(e is View) && e.Category != null;
    }
}
