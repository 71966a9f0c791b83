/*
 * A WinForms dialog that fronts a Synchronizer for the active document. A source export file is
 * loaded into the Synchronizer, and its TypeRecordList is shown as one grid row per record.
 * Synchronize hands the grid, the progress bar and the two option flags back to it. After a
 * successful run, the mappings, the source file name and the flags are written to the config file
 * derived from the model's path, and the grid is rebuilt. Config.checkAndRead receives the dialog
 * and the Synchronizer, both on Load and when a config is imported.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DesiteRevitPlugin;

namespace RevitSyncProp
{
    /// <summary>
    /// Lists the property types of the loaded export, lets the user choose and map them and runs
    /// the synchronization; the model's config is restored when the dialog opens.
    /// </summary>
    public class SyncDialog : Form
    {
        /// <summary>
        /// Public, like the two checkboxes, while the grid and progress bar stay private. Its
        /// FileName is the source name written into the config.
        /// </summary>
        public OpenFileDialog openFileDialogSource = new OpenFileDialog();
        public CheckBox checkBoxUpdateOnlyNewer = new CheckBox { Text = "Update only newer values", AutoSize = true };
        public CheckBox checkBoxCreateParameters = new CheckBox { Text = "Create missing parameters", AutoSize = true };

        private DataGridView _dataGridView = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false };
        private ProgressBar _progressBar = new ProgressBar { Dock = DockStyle.Bottom, Visible = false };
        private Synchronizer _synchronizer;
        private Document _document;

        public SyncDialog(UIApplication uiApp)
        {
            _synchronizer = new Synchronizer(uiApp);
            _document = uiApp.ActiveUIDocument.Document;

            Text = "Parameter Synchronization";
            Width = 900;
            Height = 500;
            openFileDialogSource.Filter = "JSON export (*.json)|*.json|XML export (*.prjgeo.xml)|*.prjgeo.xml|SQLite export (*.db)|*.db";

            _dataGridView.Columns.Add(new DataGridViewCheckBoxColumn { Name = "sync", HeaderText = "Sync" });
            _dataGridView.Columns.Add(new DataGridViewTextBoxColumn { Name = "propertyName", HeaderText = "Name", ReadOnly = true });
            _dataGridView.Columns.Add(new DataGridViewTextBoxColumn { Name = "propertyType", HeaderText = "Type", ReadOnly = true });
            _dataGridView.Columns.Add(new DataGridViewTextBoxColumn { Name = "parameterNameRevit", HeaderText = "Revit Parameter" });
            // The choices come from RevitTypes.StringList, and each row's value comes from
            // RevitTypes.getNameByType. The two must use the same names for a cell to show a
            // listed choice.
            DataGridViewComboBoxColumn typeRevit = new DataGridViewComboBoxColumn { Name = "typeRevit", HeaderText = "Revit Type" };
            typeRevit.Items.AddRange(RevitTypes.StringList.ToArray());
            _dataGridView.Columns.Add(typeRevit);
            _dataGridView.Columns.Add(new DataGridViewTextBoxColumn { Name = "lastSync", HeaderText = "Last Synchronization", ReadOnly = true });
            // Hidden. updateDataGridView fills it with the row's index into TypeRecordList.
            _dataGridView.Columns.Add(new DataGridViewTextBoxColumn { Name = "ori", Visible = false });

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            buttons.Controls.Add(button("buttonSource", "Source File...", (s, e) =>
            {
                if (openFileDialogSource.ShowDialog(this) == DialogResult.OK) loadFile(openFileDialogSource.FileName);
            }));
            buttons.Controls.Add(button("buttonImportConfig", "Import Config...", (s, e) =>
            {
                OpenFileDialog configDialog = new OpenFileDialog { Filter = "Config (*.desiteCfg.xml)|*.desiteCfg.xml" };
                if (configDialog.ShowDialog(this) == DialogResult.OK) importConfig(configDialog.FileName);
            }));
            buttons.Controls.Add(checkBoxUpdateOnlyNewer);
            buttons.Controls.Add(checkBoxCreateParameters);
            buttons.Controls.Add(button("buttonSynchronize", "Synchronize", (s, e) => synchronize()));
            buttons.Controls.Add(button("buttonClose", "Close", (s, e) => Close()));

            Controls.Add(_dataGridView);
            Controls.Add(buttons);
            Controls.Add(_progressBar);

            // Each time the form loads, the config derived from the model's path is read into the
            // dialog and the Synchronizer.
            Load += (s, e) => Config.checkAndRead(Config.fnFromRevitFn(_document.PathName), this, _synchronizer);
        }

        private static Button button(string name, string text, EventHandler click)
        {
            Button button = new Button { Name = name, Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        public void loadFile(string filename)
        {
            // The grid and the remembered file name change only when the Synchronizer accepts the
            // file. On failure, the previous source stays.
            if (_synchronizer.loadFile(filename))
            {
                openFileDialogSource.FileName = filename;
                updateDataGridView();
            }
        }

        /// <summary>
        /// Takes the mappings of another model's config; the source file stays.
        /// </summary>
        public void importConfig(string configFn)
        {
            // Unlike the read on Load, this reads the chosen file rather than the one derived from
            // the model path, and passes true.
            Config.checkAndRead(configFn, this, _synchronizer, true);
        }

        public void updateDataGridView()
        {
            // Rows are rebuilt from scratch. Values are added in column order and end with the
            // record's index, which goes into the hidden ori column.
            _dataGridView.Rows.Clear();
            for (int i = 0; i < _synchronizer.TypeRecordList.Count; i++)
            {
                TypeRecord tr = _synchronizer.TypeRecordList[i];
                // A record with lastSyncDate equal to DateTime.MinValue shows an empty Last
                // Synchronization cell.
                _dataGridView.Rows.Add(tr.synchronize, tr.nameDesite, Utility.xsToText(tr.typeDesite), tr.nameRevit,
                    RevitTypes.getNameByType(tr.typeRevit), tr.lastSyncDate == DateTime.MinValue ? "" : tr.lastSyncDate.ToString(), i);
            }
        }

        private void synchronize()
        {
            // EndEdit commits a cell still being edited, such as a just-ticked Sync box, so the
            // Synchronizer reads the grid's current values.
            _dataGridView.EndEdit();
            if (_synchronizer.synchronize(_dataGridView, _progressBar, checkBoxUpdateOnlyNewer.Checked, checkBoxCreateParameters.Checked))
            {
                // The config is written only after a successful synchronization, with the current
                // source name, the mappings and both flags.
                Config.write(Config.fnFromRevitFn(_document.PathName), openFileDialogSource.FileName, _synchronizer.TypeRecordDict,
                    checkBoxUpdateOnlyNewer.Checked, checkBoxCreateParameters.Checked);
                // Rebuilt from the records so the grid shows any changes the run made to them.
                updateDataGridView();
            }
        }
    }
}
