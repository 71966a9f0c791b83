/*
 * Pairs a TypeRecord naming a property on both sides with its value, read either from an XML
 * property node or fixed as the cpID text parameter that tags materials.
 */
using System;
using System.Xml;
using Autodesk.Revit.DB;
using DesiteRevitPlugin;
using  RevitSyncProp;

namespace RevitGeometryImport
{
    public class PropertyRecord
    {
        public TypeRecord tr = new TypeRecord();

        public object value;

        public PropertyRecord(XmlNode propNode)
        {
            tr.nameDesite = propNode.Attributes["name"].Value;
            tr.nameRevit = tr.nameDesite;
            tr.typeDesite = propNode.Attributes["datatype"].Value;
            tr.typeRevit = Utility.xsToRevitType(tr.typeDesite);

            // The value stays the raw InnerText string whatever datatype the node declares.
            value = propNode.InnerText;
        }

        public PropertyRecord(string cpID)
        {
            tr.nameDesite = "cpID";
            tr.nameRevit = "cpID";
            tr.typeDesite = "xs:ID";
            tr.typeRevit = SpecTypeId.String.Text;

            value = cpID;
        }
    }
}
