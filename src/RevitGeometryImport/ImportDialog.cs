/*
 * A WinForms dialog that gathers a CPIXML file name and three import flags. It hands them to
 * ImportCPIXML.importCpixmlFile together with the active document, a LogWriter and the dialog
 * itself. The dialog's public getters and setters expose the Revit application, the progress bar,
 * the progress label and the cancel flag to whoever holds it. Two flags tie the Cancel button to
 * the import: _importing marks a running import, and _cancelClicked records a cancel request made
 * during it.
 */
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DesiteRevitPlugin;

namespace RevitGeometryImport
{
    /// <summary>
    /// Chooses the CPIXML file and the import options, runs the import and shows its progress;
    /// Cancel during an import stops it between objects.
    /// </summary>
    public class ImportDialog : Form
    {
        private UIApplication _uiApp;
        private TextBox _fileName = new TextBox { Width = 400 };
        private CheckBox _importMaterials = new CheckBox { Text = "Import materials", Checked = true, AutoSize = true };
        private CheckBox _importProperties = new CheckBox { Text = "Import properties", Checked = true, AutoSize = true };
        private CheckBox _replaceExisting = new CheckBox { Text = "Replace existing", AutoSize = true };
        private ProgressBar _progressBar = new ProgressBar { Width = 500 };
        private Label _progressMessage = new Label { Width = 500 };
        private bool _importing = false;
        private bool _cancelClicked = false;

        public ImportDialog(UIApplication uiApp)
        {
            _uiApp = uiApp;
            Text = "CPIXML Import";
            Width = 560;
            Height = 260;

            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button browse = new Button { Name = "buttonBrowse", Text = "...", AutoSize = true };
            browse.Click += (s, e) =>
            {
                OpenFileDialog fileDialog = new OpenFileDialog { Filter = "CPIXML (*.cpixml;*.xml)|*.cpixml;*.xml" };
                if (fileDialog.ShowDialog(this) == DialogResult.OK) _fileName.Text = fileDialog.FileName;
            };
            Button import = new Button { Name = "buttonImport", Text = "Import", AutoSize = true };
            import.Click += (s, e) => importFile(_fileName.Text);
            Button cancel = new Button { Name = "buttonCancel", Text = "Cancel", AutoSize = true };
            cancel.Click += (s, e) =>
            {
                // While an import runs, Cancel only sets the flag and leaves the dialog open.
                // Otherwise it closes the dialog.
                if (_importing) _cancelClicked = true;
                else Close();
            };
            panel.Controls.AddRange(new Control[] { _fileName, browse, _importMaterials, _importProperties, _replaceExisting,
                _progressBar, _progressMessage, import, cancel });
            Controls.Add(panel);
        }

        private void importFile(string fileName)
        {
            Document document = _uiApp.ActiveUIDocument.Document;
            // LogWriter gets the model path, the chosen file, the Revit version and build, and a
            // title. It is closed in the finally block whether or not the import throws.
            LogWriter logWriter = new LogWriter(document.PathName, fileName,
                _uiApp.Application.VersionName + "; " + _uiApp.Application.VersionBuild, "CPIXML Geometry Import", true);
            _importing = true;
            // Cleared at each start; otherwise a Cancel from an earlier import would still be set
            // and could stop this one.
            _cancelClicked = false;
            try
            {
                ImportCPIXML.importCpixmlFile(fileName, document, _importMaterials.Checked, _importProperties.Checked,
                    _replaceExisting.Checked, logWriter, this);
            }
            finally
            {
                // Reset even when the import throws, so that the next Cancel closes the dialog
                // again.
                _importing = false;
                logWriter.close();
            }
        }

        public UIApplication getUiApp()
        {
            return _uiApp;
        }

        public void setProgressMaximum(int maximum)
        {
            _progressBar.Maximum = maximum;
        }

        public void setProgressValue(int value)
        {
            _progressBar.Value = value;
        }

        public void setProgressMessage(string message)
        {
            _progressMessage.Text = message;
        }

        public bool getCancelClicked()
        {
            return _cancelClicked;
        }
    }
}
