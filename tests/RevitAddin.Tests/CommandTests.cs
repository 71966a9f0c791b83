using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DesiteRevitPlugin;
using RevitSyncProp;
using Xunit;

namespace RevitAddin.Tests
{
    public class CommandTests
    {
        const string Windows = @"<model>
  <family id='200' name='Window'>
    <instance id='1' symbol='202' location='0.5 0 0'><parameter name='Frame Width' spec='Number' readOnly='true'/></instance>
    <familyParameter name='Frame Width' spec='Number'><associated instance='1' parameter='Frame Width'/></familyParameter>
  </family>
  <symbol id='201' name='Window' family='200' min='0 0 0' max='3 0.5 4'/>
  <symbol id='202' name='Frame' family='200' min='0 0 0' max='0.5 0.5 4'/>
  <instance id='300' uniqueId='7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e5f-0000012c' category='Windows' name='Window' symbol='201' location='10 0 3'>
    <parameter name='Frame Width' spec='Number' value='0.2'/>
  </instance>
  <instance id='301' category='Windows' name='Frame' symbol='202' superComponent='300' location='10.5 0 3'>
    <parameter name='Frame Width' spec='Number' value='0.2' readOnly='true'/>
  </instance>
  <selection ids='301'/>
</model>";

        [Fact]
        public void InfoOnGuidNamesTheElementOrSaysNotFound()
        {
            Document document = Model.open(Model.folder(), Windows).ActiveUIDocument.Document;

            string found = Dialogs.closeMessageBox(() => Utility.infoOnGuid(document, "7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e5f-0000012c"));
            string missing = Dialogs.closeMessageBox(() => Utility.infoOnGuid(document, "unknown"));

            Assert.Contains("Id: 300\nName: Window\nCategory: Windows\nFamily: Window\n", found);
            Assert.Contains("Not found!", missing);
        }

        [Fact]
        public void ParameterAssociationsOfTheSelectedNestedInstanceAreShown()
        {
            UIApplication uiApp = Model.open(Model.folder(), Windows);
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                string message = "";
                new AssociatedParametersButton().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            }
            finally
            {
                Console.SetOut(stdout);
            }

            Assert.Matches(@"'Frame Width\(\d+\)' <-> 'Frame Width\(-?\d+\)'\s+on Element: 1\s+Symbol Name identical: Frame\s+Symbol BB identical: Yes", output.ToString());
        }
    }
}
