/*
 * Turns the Revit parameters of given elements into Property records for a pXML export.
 * collectProperties walks each document's element list, asks parameterToProperty for every
 * parameter, and gathers the materials those elements use. parameterToProperty registers or reuses
 * a PropertyType through that class's static registry, so type ids build up across calls.
 * ExportWorkerParameters carries the input and ExportWorkerResult the output, with the file name
 * passed through unchanged.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DesiteRevitPlugin;

namespace RevitDWFExport
{
    public class ExportPXML
    {
        public static bool abortPxmlExportFlag = false;

        /// <summary>
        /// Returns null when the parameter has no definition or its text is null or empty, so
        /// callers must skip nulls. The property type is looked up before the value is read, so a
        /// type can be registered even when no property results.
        /// </summary>
        public static Property parameterToProperty(Parameter parameter, Element element)
        {
            var parmDefinition = parameter.Definition;
            if (parmDefinition == null) return null;

            PropertyType propType = PropertyType.getPropertyType(parameter);

            Property property = new Property();
            property.objID = element.Id.getValue();
            property.typeID = propType.id;

            property.propertyValue = Property.ParameterToString(parameter);
            if (property.propertyValue == null || property.propertyValue.Length <= 0)
            {
                return null;
            }

            // replace the decimal comma by dot
            if (propType.dataType == "xs:double" || propType.dataType == "xs:float")
            {
                property.propertyValue = property.propertyValue.Replace(",", ".");
            }

            return property;
        }

        /// <summary>
        /// Collects the properties of every parameter of the given elements and the materials
        /// that those elements use, keyed by their id.
        /// </summary>
        public static ExportWorkerResult collectProperties(ExportWorkerParameters parameters)
        {
            ExportWorkerResult result = new ExportWorkerResult();
            result.propertyList = new List<Property>();
            result.materialDict = new Dictionary<long, Element>();
            result.pxmlFileName = parameters.pxmlFileName;

            foreach (KeyValuePair<Document, IList<Element>> documentElements in parameters.revitElements)
            {
                foreach (Element element in documentElements.Value)
                {
                    foreach (Parameter parameter in element.GetOrderedParameters())
                    {
                        Property property = parameterToProperty(parameter, element);
                        if (property != null)
                        {
                            result.propertyList.Add(property);
                        }
                    }
                    foreach (ElementId materialId in element.GetMaterialIds(false))
                    {
                        Element material = documentElements.Key.GetElement(materialId);
                        if (material != null)
                        {
                            // Keyed by the material's id value, so a material used by several
                            // elements is stored once, and a later lookup overwrites an earlier
                            // one.
                            result.materialDict[materialId.getValue()] = material;
                        }
                    }
                }
            }
            return result;
        }
    }

    public class ExportWorkerParameters
    {
        public UIApplication revitApplication;

        public Dictionary<Document, IList<Element>> revitElements;

        public string pxmlFileName = null;

        public ExportWorkerParameters()
        {
            this.revitElements = new Dictionary<Document, IList<Element>>();
        }
    }

    public class ExportWorkerResult
    {
        public List<Property> propertyList;

        public Dictionary<long, Element> materialDict;

        public string pxmlFileName;
    }
}
