// Stands in for Revit's API (Autodesk.Revit.DB): parameters, their definitions, the
// shared-parameter file and the bindings of project parameters to categories.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum StorageType
    {
        None = 0,
        Integer,
        Double,
        String,
        ElementId
    }

    public class Definition
    {
        readonly ForgeTypeId _dataType;
        readonly ForgeTypeId _group;

        internal Definition(string name, ForgeTypeId dataType, ForgeTypeId group)
        {
            Name = name;
            _dataType = dataType;
            _group = group ?? new ForgeTypeId();
        }

        public string Name { get; }

        public ForgeTypeId GetDataType() => _dataType;

        public ForgeTypeId GetGroupTypeId() => _group;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType) : base(name, dataType, null) { }

        /// <summary>
        /// Always true in this stub, whereas Revit's IsValidObject turns false once the object is
        /// no longer valid, for example after its document is closed.
        /// </summary>
        public bool IsValidObject => true;
    }

    public class Parameter
    {
        /// <summary>
        /// One id per parameter name, the same in every document, as a definition's id is.
        /// </summary>
        static readonly Dictionary<string, ElementId> _ids = new Dictionary<string, ElementId>();
        object _value;

        internal Parameter(Element element, Definition definition, bool readOnly, object value = null)
        {
            Element = element;
            Definition = definition;
            IsReadOnly = readOnly;
            _value = value;
            lock (_ids)
            {
                if (!_ids.TryGetValue(definition.Name, out var id))
                {
                    _ids[definition.Name] = id = new ElementId(900000 + _ids.Count);
                }
                Id = id;
            }
        }

        public Definition Definition { get; }

        public Element Element { get; }

        public ElementId Id { get; }

        public bool IsReadOnly { get; }

        public bool HasValue => _value != null;

        public StorageType StorageType => SpecTypeId.storageOf(Definition.GetDataType());

        public bool Set(double value) => store(StorageType.Double, value);

        public bool Set(int value) => store(StorageType.Integer, value);

        public bool Set(string value) => store(StorageType.String, value);

        public bool Set(ElementId value) => store(StorageType.ElementId, value);

        public double AsDouble() => _value is double d ? d : 0.0;

        public int AsInteger() => _value is int i ? i : 0;

        public string AsString() => _value as string;

        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>
        /// In this stub the unit comes from a fixed metric table, such as meters for length. Revit
        /// instead returns the unit set in the document's display units, so a project in feet gives
        /// feet there but meters here.
        /// </summary>
        public ForgeTypeId GetUnitTypeId() => UnitTypeId.unitOf(Definition.GetDataType())
            ?? throw new Exceptions.InvalidOperationException("The parameter '" + Definition.Name + "' has no unit.");

        bool store(StorageType storageType, object value)
        {
            if (IsReadOnly || storageType != StorageType) return false;
            assign(value);
            (Element as FamilyInstance)?.regenerate(this);
            return true;
        }

        /// <summary>
        /// Writes the value inside the document's open transaction, so a rollback restores it.
        /// </summary>
        internal void assign(object value)
        {
            object old = _value;
            Element?.Document?.Modifying(() => _value = old);
            _value = value;
        }

        /// <summary>
        /// The value as the host prints it: numbers in internal units, ids as numbers.
        /// </summary>
        internal object valueOf() => _value;

        internal string valueText() => _value is double d ? d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : _value?.ToString();
    }

    public class Binding
    {
        internal Binding(CategorySet categories) { Categories = categories; }

        public CategorySet Categories { get; }
    }

    public class InstanceBinding : Binding
    {
        internal InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : Binding
    {
        internal TypeBinding(CategorySet categories) : base(categories) { }
    }

    public class BindingMap
    {
        internal readonly List<KeyValuePair<Definition, Binding>> entries = new List<KeyValuePair<Definition, Binding>>();
        readonly Document _document;

        internal BindingMap(Document document) { _document = document; }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(entries.Select(e => e.Key).ToList());

        /// <summary>
        /// Binds a project parameter made from the definition; a name already bound is refused.
        /// </summary>
        public bool Insert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            if (entries.Any(e => e.Key.Name == definition.Name)) return false;
            var entry = new KeyValuePair<Definition, Binding>(new Definition(definition.Name, definition.GetDataType(), groupTypeId), binding);
            _document.Modifying(() => entries.Remove(entry));
            entries.Add(entry);
            return true;
        }
    }

    public class DefinitionBindingMapIterator
    {
        readonly List<Definition> _keys;
        int _index = -1;

        internal DefinitionBindingMapIterator(List<Definition> keys) { _keys = keys; }

        public void Reset() { _index = -1; }

        public bool MoveNext() => ++_index < _keys.Count;

        public Definition Key => _keys[_index];
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            Type = dataType;
        }

        public string Name { get; set; }

        public ForgeTypeId Type { get; set; }

        public bool Visible { get; set; } = true;
    }

    /// <summary>
    /// The shared-parameter file: each group and definition created is appended to it as a line.
    /// </summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string filename) { Groups = new DefinitionGroups(filename); }

        public DefinitionGroups Groups { get; }
    }

    public class DefinitionGroups
    {
        readonly string _filename;

        internal DefinitionGroups(string filename) { _filename = filename; }

        public DefinitionGroup Create(string name)
        {
            File.AppendAllText(_filename, "GROUP\t" + name + Environment.NewLine);
            return new DefinitionGroup(_filename, name);
        }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string filename, string name)
        {
            Definitions = new Definitions(filename, name);
        }

        public Definitions Definitions { get; }
    }

    public class Definitions
    {
        readonly string _filename;
        readonly string _group;

        internal Definitions(string filename, string group)
        {
            _filename = filename;
            _group = group;
        }

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            // The line holds the group's name and ignores options.Visible. Revit's
            // shared-parameter file instead records a group number and further columns such as
            // VISIBLE.
            File.AppendAllText(_filename, "PARAM\t" + Guid.NewGuid() + "\t" + options.Name + "\t" + options.Type + "\t" + _group + Environment.NewLine);
            return new ExternalDefinition(options.Name, options.Type);
        }
    }
}
