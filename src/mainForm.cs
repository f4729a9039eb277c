/*
 * Builds a window whose folder box, mode list and recursive check feed one control object created
 * with the form and reused on every click. Go copies the folder text into control.startPath and
 * checks it with pathExists; only if that passes does it set the mode, call processFolder and show
 * inifiles as the count. Lines that control raises through contolLog go into the same list box as
 * the form's own messages, in the order they arrive.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IconAnyFolder {
    // the main window: pick a folder and a mode, then Go runs control over it
    internal class mainForm : Form {
        private control _control = new control();
        internal TextBox folderBox = new TextBox();
        internal Button browseButton = new Button();
        internal ComboBox modeBox = new ComboBox();
        internal CheckBox recursiveBox = new CheckBox();
        internal Button goButton = new Button();
        internal Label countLabel = new Label();
        internal ListBox logList = new ListBox();

        #region contructors
        public mainForm() {
            Text = "IconAnyFolder";
            ClientSize = new Size(520, 400);
            // layout
            folderBox.SetBounds(12, 12, 410, 24);
            folderBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            browseButton.SetBounds(430, 10, 78, 26);
            browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            browseButton.Text = "Browse...";
            modeBox.SetBounds(12, 44, 120, 24);
            modeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Adds every modes value in declared order, so index 0 (the default) is the first
            // declared mode; goClick later casts SelectedItem back to modes, which works because
            // the items are the enum values themselves.
            foreach (modes m in Enum.GetValues(typeof(modes))) modeBox.Items.Add(m);
            modeBox.SelectedIndex = 0;
            recursiveBox.SetBounds(144, 44, 100, 24);
            recursiveBox.Text = "recursive";
            recursiveBox.Checked = true;
            goButton.SetBounds(252, 42, 78, 26);
            goButton.Text = "Go";
            countLabel.SetBounds(340, 48, 168, 20);
            logList.SetBounds(12, 78, 496, 310);
            logList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.AddRange(new Control[] { folderBox, browseButton, modeBox, recursiveBox, goButton, countLabel, logList });
            // handlers
            browseButton.Click += browseClick;
            goButton.Click += goClick;
            // The source argument is ignored; each line is appended through log.
            _control.contolLog += (source, line) => log(line);
        }
        #endregion constructors

        #region handlers
        private void browseClick(object sender, EventArgs e) {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.SelectedPath = folderBox.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) folderBox.Text = dialog.SelectedPath;
            }
        }

        private void goClick(object sender, EventArgs e) {
            _control.startPath = folderBox.Text;
            // The path is assigned before the check so pathExists sees the current text; an empty
            // box and a missing folder get different messages, and the run stops before the mode
            // is read.
            if (!_control.pathExists()) {
                log(folderBox.Text.Length < 1 ? "Choose a folder first" : "Folder not found: " + folderBox.Text);
                return;
            }
            _control.mode = (modes)modeBox.SelectedItem;
            _control.processFolder(recursiveBox.Checked);
            countLabel.Text = "Count: " + _control.inifiles;
        }

        private void log(string line) {
            logList.Items.Add(line);
            // Update repaints the list straight away, so lines logged during a long processFolder
            // call show while the UI thread is still busy.
            logList.Update();
        }
        #endregion handlers
    }
}
