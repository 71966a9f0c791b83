/*
 * Checks that an element's UniqueId, the GUID derived from it and that GUID's IFC form each match
 * an entry of an export list.
 */
using System.Collections.Generic;
using DesiteRevitPlugin;
using RevitSyncProp;
using Xunit;

namespace RevitAddin.Tests
{
    public class IdMatchingTests
    {
        [Fact]
        public void ExportFindsElementByUniqueIdGuidOrIfcGuid()
        {
            var uiApp = Model.open(Model.folder(), "<model><element id='7' uniqueId='3f2504e0-4f89-11d3-9a0c-0305e82c3306-00000007' category='Walls'/></model>");
            var element = uiApp.ActiveUIDocument.Document.GetElement(new Autodesk.Revit.DB.ElementId(7));
            string guid = Utility.UniqueID_to_GUID(element.UniqueId);

            Assert.Equal("3f2504e0-4f89-11d3-9a0c-0305e82c3301", guid);
            Assert.Equal("0$9GJWJuaHqveC0mNeB3C1", Utility.GUID_to_IFCGUID(guid));
            // Entries come in pairs of ID then index, so the expected result is the index after
            // each of the three matching IDs, and the unrelated entry's 1 is left out.
            var export = new List<object> { "unrelated", 1, element.UniqueId, 2, guid, 3, "0$9GJWJuaHqveC0mNeB3C1", 4 };
            Assert.Equal(new[] { 2, 3, 4 }, RevitParamHandler.getObjectIndexesByIDmatching(element, export));
        }
    }
}
