// Stands in for Revit's API (Autodesk.Revit.DB): the document with its elements, transactions,
// groups, families, materials, views, locations and the DWF export.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        internal readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        internal readonly List<ElementId> selection = new List<ElementId>();
        internal readonly List<ProjectLocation> projectLocations = new List<ProjectLocation>();
        /// <summary>
        /// Undo steps of the open transactions, newest last; a rollback runs them back to its mark.
        /// </summary>
        internal readonly List<Action> undo = new List<Action>();
        internal int openTransactions;
        long _nextId = 1;

        internal Document(string pathName, string title)
        {
            PathName = pathName;
            Title = title;
            ParameterBindings = new BindingMap(this);
            Create = new Creation.Document(this);
        }

        public string PathName { get; }

        public string Title { get; }

        public Settings Settings { get; } = new Settings();

        public BindingMap ParameterBindings { get; }

        public Creation.Document Create { get; }

        public FamilyManager FamilyManager { get; internal set; }

        public View ActiveView { get; internal set; }

        public SiteLocation SiteLocation { get; internal set; }

        public IList<ProjectLocation> ProjectLocations => projectLocations;

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out var e) ? e : null;

        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        /// <summary>
        /// Only the given id is returned and only that element is removed here. Revit also deletes
        /// dependent elements and returns all of their ids.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            Element element = GetElement(elementId) ?? throw new ArgumentException("The element " + elementId + " does not exist.");
            Modifying(() => elements[element.Id.Value] = element);
            elements.Remove(element.Id.Value);
            return new List<ElementId> { elementId };
        }

        /// <summary>
        /// No check for open transactions here. Revit refuses EditFamily while the calling document
        /// is modifiable.
        /// </summary>
        public Document EditFamily(Family family)
        {
            if (!family.IsEditable || family.familyDocument == null)
                throw new ArgumentException("The family '" + family.Name + "' is not editable.");
            return family.familyDocument;
        }

        /// <summary>
        /// A family document stays with its family here, so closing only checks that no
        /// transaction is open, as Revit does.
        /// </summary>
        public bool Close(bool saveModified)
        {
            if (openTransactions > 0)
                throw new Exceptions.InvalidOperationException("The document '" + Title + "' has an open transaction.");
            return true;
        }

        public bool Export(string folder, string name, ViewSet views, DWFExportOptions options) => export(folder, name, ".dwf", views, options);

        public bool Export(string folder, string name, ViewSet views, DWFXExportOptions options) => export(folder, name, ".dwfx", views, options);

        /// <summary>
        /// A renderer is not rebuilt here: the file names the exported views and the options set.
        /// </summary>
        bool export(string folder, string name, string extension, ViewSet views, DWFExportOptions options)
        {
            if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) name += extension;
            var lines = new List<string> { extension.Substring(1).ToUpper() + " export of '" + Title + "'" };
            lines.AddRange(views.Select(v => "view: " + v.Name));
            lines.Add("ExportObjectData=" + options.ExportObjectData + " ExportingAreas=" + options.ExportingAreas +
                " MergedViews=" + options.MergedViews + " ImageFormat=" + options.ImageFormat +
                " ImageQuality=" + options.ImageQuality + " ExportTexture=" + options.ExportTexture);
            File.WriteAllLines(Path.Combine(folder, name), lines);
            return true;
        }

        /// <summary>
        /// Gives the element its id and UniqueId in Revit's form (a GUID, '-', the id as 8 hex
        /// digits) and puts it into the document.
        /// </summary>
        internal T add<T>(T element, long id = 0, string uniqueId = null) where T : Element
        {
            if (id <= 0) id = _nextId;
            _nextId = Math.Max(_nextId, id + 1);
            element.Document = this;
            element.Id = new ElementId(id);
            element.UniqueId = uniqueId ?? Guid.NewGuid().ToString() + "-" + id.ToString("x8");
            if (openTransactions > 0) undo.Add(() => elements.Remove(id));
            elements[id] = element;
            return element;
        }

        internal Category category(string name) => Settings.Categories.FirstOrDefault(c => c.Name == name);

        internal Category category(ElementId id) => Settings.Categories.FirstOrDefault(c => c.Id == id);

        /// <summary>
        /// Refuses a change outside a transaction, as Revit does, and keeps its undo step.
        /// </summary>
        internal void Modifying(Action undoStep = null)
        {
            if (openTransactions == 0)
                throw new Exceptions.InvalidOperationException("The document '" + Title + "' has no open transaction.");
            if (undoStep != null) undo.Add(undoStep);
        }

        internal void rollBack(int mark)
        {
            for (int i = undo.Count - 1; i >= mark; i--)
            {
                undo[i]();
            }
            undo.RemoveRange(mark, undo.Count - mark);
        }
    }

    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started,
        Committed,
        RolledBack
    }

    public class Transaction : IDisposable
    {
        readonly Document _document;
        int _mark;
        TransactionStatus _status;

        public Transaction(Document document) { _document = document; }

        /// <summary>
        /// The name is dropped here. Revit keeps it and will not start a transaction that has no
        /// name, which is never checked here.
        /// </summary>
        public Transaction(Document document, string name) : this(document) { }

        public TransactionStatus Start() => start();

        public TransactionStatus Start(string name) => start();

        /// <summary>
        /// A second Start on a started transaction is accepted here: it moves the mark and counts
        /// twice. Revit throws instead.
        /// </summary>
        TransactionStatus start()
        {
            _mark = _document.undo.Count;
            _document.openTransactions++;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => end(TransactionStatus.Committed);

        public TransactionStatus RollBack()
        {
            if (_status == TransactionStatus.Started) _document.rollBack(_mark);
            return end(TransactionStatus.RolledBack);
        }

        public TransactionStatus Assimilate() => Commit();

        TransactionStatus end(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.openTransactions--;
            if (_document.openTransactions == 0) _document.undo.Clear();
            return _status = status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    /// <summary>
    /// Because it is a Transaction here, a started group opens the document for changes. In Revit a
    /// group alone does not, and changes still need a Transaction inside it.
    /// </summary>
    public class TransactionGroup : Transaction
    {
        public TransactionGroup(Document document) : base(document) { }
    }

    public class Group : Element
    {
        internal readonly List<ElementId> members = new List<ElementId>();
        internal ElementId typeId;

        public override string Name
        {
            get => GroupType?.Name ?? base.Name;
            set => GroupType.Name = value;
        }

        public GroupType GroupType
        {
            get => Document?.GetElement(typeId) as GroupType;
            set
            {
                ElementId old = typeId;
                Document.Modifying(() => typeId = old);
                typeId = value.Id;
            }
        }

        public ICollection<ElementId> GetMemberIds() => members.ToList();

        /// <summary>
        /// Frees the members and deletes the group; its type stays.
        /// </summary>
        public ICollection<ElementId> UngroupMembers()
        {
            var ids = members.ToList();
            foreach (var element in ids.Select(Document.GetElement).Where(e => e != null))
            {
                Document.Modifying(() => element.GroupId = Id);
                element.GroupId = ElementId.InvalidElementId;
            }
            Document.Delete(Id);
            return ids;
        }
    }

    public class GroupType : ElementType
    {
        public GroupSet Groups => new GroupSet(Document.elements.Values.OfType<Group>().Where(g => g.typeId == Id).ToList());
    }

    public class GroupSet : IEnumerable<Group>
    {
        readonly List<Group> _groups;

        internal GroupSet(List<Group> groups) { _groups = groups; }

        public int Size => _groups.Count;

        public IEnumerator<Group> GetEnumerator() => _groups.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Family : Element
    {
        internal Document familyDocument;

        public bool IsEditable { get; internal set; }
    }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; internal set; }
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; internal set; }

        public Element SuperComponent { get; internal set; }

        /// <summary>
        /// Only the family name parameter is answered here; every other built-in parameter gives
        /// null. Revit returns any built-in parameter the element has.
        /// </summary>
        public override Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM
                ? new Parameter(this, new Definition("Family Name", SpecTypeId.String.Text, null), true, Symbol.Family.Name)
                : null;

        /// <summary>
        /// Revit's regeneration: a family parameter written on a top-level instance drives the
        /// associated parameters of the nested instances of the same symbol below it.
        /// </summary>
        internal void regenerate(Parameter parameter)
        {
            var manager = SuperComponent == null ? Symbol?.Family?.familyDocument?.FamilyManager : null;
            var familyParameter = manager?.Parameters.FirstOrDefault(fp => fp.Definition.Name == parameter.Definition.Name);
            if (familyParameter == null) return;
            var nested = Document.elements.Values.OfType<FamilyInstance>().Where(isBelowThis).ToList();
            foreach (Parameter associated in familyParameter.AssociatedParameters)
            {
                string symbolName = (associated.Element as FamilyInstance)?.Symbol.Name;
                foreach (var instance in nested.Where(i => i.Symbol.Name == symbolName))
                {
                    instance.LookupParameter(associated.Definition.Name)?.assign(parameter.valueOf());
                }
            }
        }

        bool isBelowThis(FamilyInstance instance)
        {
            for (var super = instance.SuperComponent as FamilyInstance; super != null; super = super.SuperComponent as FamilyInstance)
            {
                if (super == this) return true;
            }
            return false;
        }
    }

    public class FamilyManager
    {
        internal FamilyManager() { }

        public List<FamilyParameter> Parameters { get; } = new List<FamilyParameter>();
    }

    public class FamilyParameter
    {
        internal FamilyParameter(ElementId id, Definition definition)
        {
            Id = id;
            Definition = definition;
        }

        public ElementId Id { get; }

        public Definition Definition { get; }

        public List<Parameter> AssociatedParameters { get; } = new List<Parameter>();
    }

    public class Material : Element
    {
        internal Color color = new Color(127, 127, 127);
        internal int shininess;
        internal int transparency;

        /// <summary>
        /// Material names are unique in a document; a name in use is refused.
        /// </summary>
        public static ElementId Create(Document document, string name)
        {
            if (!NamingUtils.IsValidName(name) || document.elements.Values.OfType<Material>().Any(m => m.Name == name))
                throw new ArgumentException("The name '" + name + "' is invalid or already in use.");
            document.Modifying();
            var material = document.add(new Material { Category = document.category(new ElementId(BuiltInCategory.OST_Materials)) });
            material.Name = name;
            return material.Id;
        }

        /// <summary>
        /// The Color, Shininess and Transparency setters keep no undo step here, so a rolled-back
        /// transaction leaves the new value. Revit restores it.
        /// </summary>
        public Color Color
        {
            get => color;
            set
            {
                Document.Modifying();
                color = value;
            }
        }

        public int Shininess
        {
            get => shininess;
            set
            {
                Document.Modifying();
                shininess = value;
            }
        }

        public int Transparency
        {
            get => transparency;
            set
            {
                Document.Modifying();
                transparency = value;
            }
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }

        public byte Green { get; }

        public byte Blue { get; }
    }

    public class View : Element
    {
        public bool IsTemplate { get; internal set; }
    }

    public class View3D : View { }

    public class ViewSet : IEnumerable<View>
    {
        readonly List<View> _views = new List<View>();

        public bool Insert(View view)
        {
            _views.Add(view);
            return true;
        }

        public IEnumerator<View> GetEnumerator() => _views.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum DWFImageFormat
    {
        Lossless = 0,
        JPEG
    }

    public enum DWFImageQuality
    {
        Default = 0,
        High
    }

    public class DWFExportOptions
    {
        public bool ExportObjectData { get; set; }

        public bool ExportingAreas { get; set; }

        public bool MergedViews { get; set; }

        public DWFImageFormat ImageFormat { get; set; }

        public DWFImageQuality ImageQuality { get; set; }

        public bool ExportTexture { get; set; }
    }

    public class DWFXExportOptions : DWFExportOptions { }

    public class SiteLocation : Element
    {
        public double Latitude { get; internal set; }

        public double Longitude { get; internal set; }

        public double Elevation { get; internal set; }
    }

    public class ProjectLocation : Element
    {
        internal ProjectPosition position = new ProjectPosition(0, 0, 0, 0);

        /// <summary>
        /// The shared coordinates of a point given in the project's internal coordinates.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point)
        {
            double c = Math.Cos(position.Angle), s = Math.Sin(position.Angle);
            return new ProjectPosition(position.EastWest + point.X * c - point.Y * s,
                position.NorthSouth + point.X * s + point.Y * c, position.Elevation + point.Z, position.Angle);
        }
    }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest;
            NorthSouth = northSouth;
            Elevation = elevation;
            Angle = angle;
        }

        public double EastWest { get; }

        public double NorthSouth { get; }

        public double Elevation { get; }

        public double Angle { get; }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : Element { }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        readonly DB.Document _document;

        internal Document(DB.Document document) { _document = document; }

        /// <summary>
        /// Groups the elements under a new group type.
        /// </summary>
        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            _document.Modifying();
            int number = _document.elements.Values.OfType<GroupType>().Count() + 1;
            var type = _document.add(new GroupType());
            type.Name = "Group " + number;
            var group = _document.add(new Group { typeId = type.Id });
            foreach (var element in elementIds.Select(_document.GetElement))
            {
                group.members.Add(element.Id);
                _document.Modifying(() => element.GroupId = ElementId.InvalidElementId);
                element.GroupId = group.Id;
            }
            return group;
        }
    }

    public class Application
    {
        internal Application() { }

        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);

        public TypeBinding NewTypeBinding(CategorySet categories) => new TypeBinding(categories);
    }
}
