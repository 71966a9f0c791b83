// Stands in for Revit's model files: Application.OpenDocumentFile reads a plain XML file of this
// form into a Document (lengths in feet, angles in radians, as Revit keeps them):
//
// <model title="...">
//   <site latitude="" longitude="" elevation=""/>
//   <location name="" eastWest="" northSouth="" elevation="" angle=""/>
//   <category name="" bound="true|false"/>          (Generic Models and Materials always exist)
//   <view3d id="" name="{3D}" active="true" template="false"/>
//   <material id="" name="" color="r g b" shininess="" transparency=""> parameters </material>
//   <family id="" name="" editable="true">           (its content is the family document)
//     <instance id="" symbol="" location="x y z"> parameters </instance>
//     <familyParameter name="" spec="">
//       <associated instance="" parameter=""/>
//     </familyParameter>
//   </family>
//   <symbol id="" name="" family="" min="x y z" max="x y z"/>
//   <element id="" uniqueId="" category="" name="" location="x y z" materials="ids"> parameters </element>
//   <instance id="" category="" name="" symbol="" superComponent="" location="x y z"> parameters </instance>
//   <group id="" type="group type name" members="ids"/>
//   <selection ids="ids"/>
// </model>
//
// A parameter is <parameter name="" spec="Text|Integer|Number|Length|Area|Volume|Angle|Slope|
// Currency|URL|YesNo|Material" value="" group="group:Name" readOnly="true"/>; a Material value is
// the material's id. Elements without a uniqueId get one in Revit's form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    internal static class ModelFile
    {
        internal static readonly Dictionary<string, ForgeTypeId> specs = new Dictionary<string, ForgeTypeId>
        {
            { "Text", SpecTypeId.String.Text }, { "URL", SpecTypeId.String.Url }, { "Integer", SpecTypeId.Int.Integer },
            { "YesNo", SpecTypeId.Boolean.YesNo }, { "Number", SpecTypeId.Number }, { "Length", SpecTypeId.Length },
            { "Area", SpecTypeId.Area }, { "Volume", SpecTypeId.Volume }, { "Angle", SpecTypeId.Angle },
            { "Slope", SpecTypeId.Slope }, { "Currency", SpecTypeId.Currency }, { "Material", SpecTypeId.Reference.Material }
        };

        internal static Document read(string path)
        {
            XElement root = XDocument.Load(path).Root;
            var document = new Document(path, (string)root.Attribute("title") ?? Path.GetFileNameWithoutExtension(path));
            document.Settings.Categories.Add(new Category((long)BuiltInCategory.OST_GenericModel, "Generic Models", true));
            document.Settings.Categories.Add(new Category((long)BuiltInCategory.OST_Materials, "Materials", true));
            foreach (var c in root.Elements("category"))
            {
                category(document, (string)c.Attribute("name"), (bool?)c.Attribute("bound") ?? true);
            }
            var created = new List<(Element element, XElement xml)>();
            readElements(document, root, created);
            foreach (var (element, xml) in created)
            {
                resolve(document, element, xml);
            }
            foreach (var (family, xml) in created.Where(c => c.element is Family f && f.familyDocument != null))
            {
                readFamilyParameters(((Family)family).familyDocument, xml);
            }
            var views = created.Where(c => c.element is View).ToList();
            document.ActiveView = (views.FirstOrDefault(v => (bool?)v.xml.Attribute("active") == true).element ?? views.FirstOrDefault().element) as View;
            document.selection.AddRange(ids(root.Element("selection")?.Attribute("ids")));
            return document;
        }

        /// <summary>
        /// Creates the elements under parent in the document; a family's elements go into its own
        /// family document.
        /// </summary>
        static void readElements(Document document, XElement parent, List<(Element, XElement)> created)
        {
            foreach (XElement x in parent.Elements())
            {
                Element element;
                switch (x.Name.LocalName)
                {
                    case "site":
                        element = document.SiteLocation = new SiteLocation { Latitude = num(x, "latitude"), Longitude = num(x, "longitude"), Elevation = num(x, "elevation") };
                        break;
                    case "location":
                        var location = new ProjectLocation { position = new ProjectPosition(num(x, "eastWest"), num(x, "northSouth"), num(x, "elevation"), num(x, "angle")) };
                        document.projectLocations.Add(location);
                        element = location;
                        break;
                    case "view3d":
                        element = new View3D { IsTemplate = (bool?)x.Attribute("template") ?? false };
                        break;
                    case "material":
                        int[] rgb = ((string)x.Attribute("color") ?? "127 127 127").Split(' ').Select(int.Parse).ToArray();
                        element = new Material
                        {
                            color = new Color((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]),
                            shininess = (int?)x.Attribute("shininess") ?? 0,
                            transparency = (int?)x.Attribute("transparency") ?? 0,
                            Category = document.category(new ElementId(BuiltInCategory.OST_Materials))
                        };
                        break;
                    case "family":
                        var family = new Family { IsEditable = (bool?)x.Attribute("editable") ?? true };
                        if (family.IsEditable)
                        {
                            family.familyDocument = new Document(document.PathName, (string)x.Attribute("name")) { FamilyManager = new FamilyManager() };
                            readElements(family.familyDocument, x, created);
                        }
                        element = family;
                        break;
                    case "symbol": element = new FamilySymbol(); break;
                    case "element": element = new Element(); break;
                    case "instance": element = new FamilyInstance(); break;
                    case "group": element = new Group(); break;
                    default: continue;
                }
                element.name = (string)x.Attribute("name") ?? "";
                if (x.Attribute("category") != null) element.Category = category(document, (string)x.Attribute("category"), true);
                document.add(element, (long?)x.Attribute("id") ?? 0, (string)x.Attribute("uniqueId"));
                created.Add((element, x));
            }
        }

        /// <summary>
        /// Sets what refers to other elements of the project, and the parameters.
        /// </summary>
        static void resolve(Document project, Element element, XElement x)
        {
            Element get(string attribute) => project.GetElement(new ElementId((long?)x.Attribute(attribute) ?? -1));
            if (x.Attribute("location") != null) element.Location = new LocationPoint(point((string)x.Attribute("location")));
            if (x.Attribute("min") != null) element.boundingBox = new BoundingBoxXYZ { Min = point((string)x.Attribute("min")), Max = point((string)x.Attribute("max")) };
            element.materialIds.AddRange(ids(x.Attribute("materials")));
            switch (element)
            {
                case FamilySymbol s:
                    s.Family = get("family") as Family;
                    break;
                case FamilyInstance i:
                    i.Symbol = get("symbol") as FamilySymbol;
                    i.SuperComponent = get("superComponent");
                    if (i.boundingBox == null && i.Symbol?.boundingBox != null && i.Location is LocationPoint lp)
                    {
                        i.boundingBox = new BoundingBoxXYZ { Min = add(i.Symbol.boundingBox.Min, lp.Point), Max = add(i.Symbol.boundingBox.Max, lp.Point) };
                    }
                    break;
                case Group g:
                    Document document = element.Document;
                    var type = document.elements.Values.OfType<GroupType>().FirstOrDefault(t => t.Name == (string)x.Attribute("type"))
                        ?? document.add(new GroupType { name = (string)x.Attribute("type") });
                    g.typeId = type.Id;
                    foreach (var id in ids(x.Attribute("members")))
                    {
                        g.members.Add(id);
                        document.GetElement(id).GroupId = g.Id;
                    }
                    break;
            }
            foreach (var p in x.Elements("parameter"))
            {
                element.parameters.Add(new Parameter(element, definition(p), (bool?)p.Attribute("readOnly") ?? false, value(p)));
            }
        }

        static void readFamilyParameters(Document familyDocument, XElement family)
        {
            foreach (var fp in family.Elements("familyParameter"))
            {
                var familyParameter = new FamilyParameter(new ElementId(-familyDocument.FamilyManager.Parameters.Count - 2), definition(fp));
                foreach (var a in fp.Elements("associated"))
                {
                    var nested = familyDocument.GetElement(new ElementId((long)a.Attribute("instance")));
                    familyParameter.AssociatedParameters.Add(nested.LookupParameter((string)a.Attribute("parameter")));
                }
                familyDocument.FamilyManager.Parameters.Add(familyParameter);
            }
        }

        static Definition definition(XElement p) =>
            new Definition((string)p.Attribute("name"), specs[(string)p.Attribute("spec") ?? "Text"], new ForgeTypeId((string)p.Attribute("group")));

        static object value(XElement p)
        {
            string text = (string)p.Attribute("value");
            if (text == null) return null;
            switch (SpecTypeId.storageOf(specs[(string)p.Attribute("spec") ?? "Text"]))
            {
                case StorageType.Integer: return int.Parse(text, CultureInfo.InvariantCulture);
                case StorageType.Double: return double.Parse(text, CultureInfo.InvariantCulture);
                case StorageType.ElementId: return new ElementId(long.Parse(text, CultureInfo.InvariantCulture));
                default: return text;
            }
        }

        static Category category(Document document, string name, bool bound)
        {
            Category category = document.category(name);
            if (category == null)
            {
                category = new Category(-3000000 - document.Settings.Categories.Count, name, bound);
                document.Settings.Categories.Add(category);
            }
            return category;
        }

        static double num(XElement x, string attribute) => double.Parse((string)x.Attribute(attribute) ?? "0", CultureInfo.InvariantCulture);

        static XYZ point(string text)
        {
            double[] v = text.Split(' ').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            return new XYZ(v[0], v[1], v[2]);
        }

        static XYZ add(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        static IEnumerable<ElementId> ids(XAttribute attribute) =>
            ((string)attribute ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => new ElementId(long.Parse(t)));
    }
}
