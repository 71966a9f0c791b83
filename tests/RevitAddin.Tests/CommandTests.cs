/*
 * Opens models built from XML text with Model.open, runs add-in code against them and checks the
 * text it shows: the message box of Utility.infoOnGuid, read and closed by
 * Dialogs.closeMessageBox, and the AssociatedParametersButton output captured from standard
 * output.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DesiteRevitPlugin;
using RevitSyncProp;
using Xunit;

namespace RevitAddin.Tests
{
    public class CommandTests
    {
        [Fact]
        public void InfoOnGuidNamesTheElementOrSaysNotFound()
        {
            Document document = Model.open(Model.folder(), Model.Windows).ActiveUIDocument.Document;

            // The last group of the text, hex 0000012c, is 300, the element id the first assertion
            // expects.
            string found = Dialogs.closeMessageBox(() => Utility.infoOnGuid(document, "7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e5f-0000012c"));
            string missing = Dialogs.closeMessageBox(() => Utility.infoOnGuid(document, "unknown"));

            // Contains rather than Equal, because closeMessageBox puts the box's caption and a
            // newline before the message text.
            Assert.Contains("Id: 300\nName: Window\nCategory: Windows\nFamily: Window\n", found);
            Assert.Contains("Not found!", missing);
        }

        [Fact]
        public void ParameterAssociationsOfTheSelectedNestedInstanceAreShown()
        {
            // The family parameter also drives a parameter of a family element that is no instance.
            UIApplication uiApp = Model.open(Model.folder(), Model.Windows
                .Replace("<familyParameter", "<element id='2' name='Extrusion'><parameter name='Frame Width' spec='Number'/></element><familyParameter")
                .Replace("</familyParameter>", "<associated instance='2' parameter='Frame Width'/></familyParameter>"));
            string output = Dialogs.output(() =>
            {
                string message = "";
                new AssociatedParametersButton().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            });

            Assert.Matches(@"'Frame Width\(\d+\)' <-> 'Frame Width\(-?\d+\)'\s+on Element: 1\s+Symbol Name identical: Frame\s+Symbol BB identical: Yes", output);
            // Element 2 is the extrusion added to the model above; both checks are expected to
            // give No for it.
            Assert.Matches(@"on Element: 2\s+Symbol Name identical: No\s+Symbol BB identical: No", output);
        }
    }
}
