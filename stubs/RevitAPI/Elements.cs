// Stands in for Revit's API (Autodesk.Revit.DB): element ids, elements, categories and the
// collector. Revit itself can't run here; these types keep the same state in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        OST_GenericModel = -2000001,
        OST_Materials = -2000002
    }

    public enum BuiltInParameter : long
    {
        SYMBOL_FAMILY_NAME_PARAM = -1000001
    }

    public class ElementId : IEquatable<ElementId>
    {
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public ElementId(long id) { Value = id; }

        public ElementId(BuiltInCategory category) : this((long)category) { }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;

        public override bool Equals(object obj) => Equals(obj as ElementId);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Category
    {
        internal Category(long id, string name, bool allowsBoundParameters)
        {
            Id = new ElementId(id);
            Name = name;
            AllowsBoundParameters = allowsBoundParameters;
        }

        public ElementId Id { get; }

        public string Name { get; }

        public bool AllowsBoundParameters { get; }
    }

    public class CategorySet : IEnumerable<Category>
    {
        readonly List<Category> _categories = new List<Category>();

        public bool Insert(Category category)
        {
            if (Contains(category)) return false;
            _categories.Add(category);
            return true;
        }

        public bool Contains(Category category) => category != null && _categories.Any(c => c.Id == category.Id);

        public IEnumerator<Category> GetEnumerator() => _categories.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        internal Settings() { }

        public List<Category> Categories { get; } = new List<Category>();
    }

    public class Element
    {
        internal readonly List<Parameter> parameters = new List<Parameter>();
        internal readonly List<ElementId> materialIds = new List<ElementId>();
        internal BoundingBoxXYZ boundingBox;
        internal string name = "";

        public Document Document { get; internal set; }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

        public string UniqueId { get; internal set; }

        public Category Category { get; internal set; }

        public Location Location { get; internal set; }

        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;

        public virtual string Name
        {
            get => name;
            set
            {
                string old = name;
                Document?.Modifying(() => name = old);
                name = value;
            }
        }

        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;

        /// <summary>
        /// In this stub the view is ignored, so every view gets the same stored box, or null when
        /// the file gave none; Revit can return a box specific to the view that is passed.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => boundingBox;

        /// <summary>
        /// This stub always gives null. Revit returns the element's built-in parameter when the
        /// element has one.
        /// </summary>
        public virtual Parameter get_Parameter(BuiltInParameter parameterId) => null;

        public Parameter LookupParameter(string name) => allParameters().FirstOrDefault(p => p.Definition.Name == name);

        public IList<Parameter> GetParameters(string name) => allParameters().Where(p => p.Definition.Name == name).ToList();

        public IList<Parameter> GetOrderedParameters() => allParameters().ToList();

        /// <summary>
        /// This stub ignores returnPaintMaterials and gives the same distinct ids either way. Revit
        /// returns only painted materials for true and only the non-paint ones for false.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => materialIds.Distinct().ToList();

        /// <summary>
        /// The element's own parameters plus one for each instance binding of its category, so
        /// elements created after the binding get the parameter too.
        /// </summary>
        internal List<Parameter> allParameters()
        {
            if (Category != null && Document != null)
            {
                foreach (var entry in Document.ParameterBindings.entries)
                {
                    if (entry.Value is InstanceBinding binding && binding.Categories.Contains(Category)
                        && !parameters.Any(p => p.Definition == entry.Key))
                    {
                        parameters.Add(new Parameter(this, entry.Key, false));
                    }
                }
            }
            return parameters;
        }
    }

    public class ElementType : Element { }

    public class Grid : Element { }

    public class ElementFilter
    {
        internal readonly Func<Element, bool> passes;

        internal ElementFilter(Func<Element, bool> passes) { this.passes = passes; }
    }

    public class ElementClassFilter : ElementFilter
    {
        public ElementClassFilter(Type type) : base(type.IsInstanceOfType) { }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.elements.Values;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _elements = _elements.Where(filter.passes);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));

        public FilteredElementCollector OfCategory(BuiltInCategory category) =>
            WherePasses(new ElementFilter(e => e.Category != null && e.Category.Id.Value == (long)category));

        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementFilter(e => e is not ElementType));

        /// <summary>
        /// Here a collector can be enumerated with no filter applied. Revit throws when a collector
        /// without any filter is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class NamingUtils
    {
        public static bool IsValidName(string name) =>
            !string.IsNullOrEmpty(name) && name.IndexOfAny("\\:{}[]|;<>?`~".ToCharArray()) < 0;
    }
}
