/*
 * Tests control on a fresh folder tree under the system temp folder, built for each test and
 * deleted in Dispose. The run helper wires contolLog into a list, sets startPath and mode, and
 * then calls processFolder, the same order goClick uses. Each test then checks the Desktop.ini
 * contents, the inifiles count and the log lines. The last test drives mainForm through its
 * internal controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace IconAnyFolder.Tests {
    // each mode through control as the main window drives it, on a folder tree made here
    public class controlTests : IDisposable {
        /// <summary>
        /// Content written to each .ico file that a test treats as holding an icon, unlike the
        /// three-byte file in the preference test.
        /// </summary>
        private static readonly byte[] icon = { 0, 0, 1, 0, 1, 0 };
        /// <summary>
        /// A GUID in N format gives each test its own root, so tests running side by side never
        /// share a tree.
        /// </summary>
        private string _root = Path.Combine(Path.GetTempPath(), "iconTests" + Guid.NewGuid().ToString("N"));
        private List<string> _log = new List<string>();

        public controlTests() {
            Directory.CreateDirectory(_root);
        }

        public void Dispose() {
            Directory.Delete(_root, true);
        }

        #region helpers
        /// <summary>
        /// Creates missing parent folders, so names like a/b.ico nest; when ini(...) passes a
        /// rooted path, Path.Combine returns it unchanged, which is how Desktop.ini files get
        /// written through this helper.
        /// </summary>
        private string file(string name, byte[] content) {
            string path = Path.Combine(_root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        private string ini(string folder) {
            return Path.Combine(_root, folder, "Desktop.ini");
        }

        private string[] iconLines(string iconPath) {
            return new[] { "[.ShellClassInfo]", "IconFile=" + iconPath, "IconIndex=0" };
        }

        private control run(modes mode, bool recursive) {
            control c = new control();
            c.contolLog += (source, line) => _log.Add(line);
            c.startPath = _root;
            c.mode = mode;
            c.processFolder(recursive);
            return c;
        }
        #endregion helpers

        #region delete and count
        [Fact]
        public void deleteRemovesEveryDesktopIni() {
            // The empty name is the root, so this makes three Desktop.ini files, and folder c has
            // none; the expected count of 3 across four folders ties inifiles to files removed in
            // delete mode.
            foreach (string folder in new[] { "", "a", "a/b" }) file(ini(folder), new byte[1]);
            Directory.CreateDirectory(Path.Combine(_root, "c"));
            control c = run(modes.delete, true);
            Assert.Empty(Directory.GetFiles(_root, "Desktop.ini", SearchOption.AllDirectories));
            Assert.Equal(3, c.inifiles);
        }

        [Fact]
        public void countCountsFoldersWalked() {
            Directory.CreateDirectory(Path.Combine(_root, "a/b"));
            Directory.CreateDirectory(Path.Combine(_root, "c"));
            // Root, a, a/b and c make four folders, each with one Processing line, when recursive;
            // without recursion only the root counts.
            Assert.Equal(4, run(modes.count, true).inifiles);
            Assert.Equal(4, _log.Count(line => line.StartsWith("Processing ")));
            Assert.Equal(1, run(modes.count, false).inifiles);
        }
        #endregion delete and count

        #region find
        [Fact]
        public void findSetsEachFolderIcon() {
            string own = file("own.ico", icon), a = file("a/a.ico", icon), c = file("b/c/c.ico", icon);
            control walk = run(modes.find, true);
            Assert.Equal(iconLines(own), File.ReadAllLines(ini("")));
            Assert.Equal(iconLines(a), File.ReadAllLines(ini("a")));
            Assert.Equal(iconLines(c), File.ReadAllLines(ini("b/c")));
            // b holds no icon of its own and takes the one its subfolder found
            Assert.Equal(iconLines(c), File.ReadAllLines(ini("b")));
            Assert.Equal(4, walk.inifiles);
        }

        [Fact]
        public void findIconPrefersFolderNameAndPassesOverNonIcons() {
            // a folder-named .ico is taken even where it holds no icon
            string pick = file("pick/pick.ico", new byte[] { 1, 2, 3 });
            file("pick/a.ico", icon);
            // an .exe without icons and setup or uninstall files are passed over
            file("tool/toolsetup.ico", icon);
            // The test assembly is copied in under the folder's name, so the folder-named
            // candidate is an .exe and not an .ico.
            File.Copy(typeof(control).Assembly.Location, Path.Combine(_root, "tool", "tool.exe"));
            file("tool/toolunins.ico", icon);
            string other = file("tool/other.ico", icon);
            run(modes.find, true);
            // pick keeps its folder-named file in spite of its bytes, while tool ends on other.ico
            // after the setup, exe and uninstall candidates.
            Assert.Equal(iconLines(pick), File.ReadAllLines(ini("pick")));
            Assert.Equal(iconLines(other), File.ReadAllLines(ini("tool")));
        }

        [Fact]
        public void findWithoutRecursionSetsOnlyTheFolder() {
            string own = file("own.ico", icon);
            file("sub/sub.ico", icon);
            // Only the root is processed, so sub gets no Desktop.ini even though it holds a
            // folder-named icon.
            Assert.Equal(1, run(modes.find, false).inifiles);
            Assert.Equal(iconLines(own), File.ReadAllLines(ini("")));
            Assert.False(File.Exists(ini("sub")));
        }
        #endregion find

        #region undo and deleteIcon
        [Fact]
        public void undoPutsBackWhatFindReplaced() {
            File.WriteAllLines(ini(""), new[] {
                "[.ShellClassInfo]", "iconresource=old.dll,3", "IconFile=old.ico", "IconIndex=2", "InfoTip=kept",
                "[ViewState]", "Mode=4" });
            file("own.ico", icon);
            file("a/a.ico", icon);
            Directory.CreateDirectory(Path.Combine(_root, "none"));
            run(modes.find, true);
            control c = run(modes.undo, true);
            // IconFile and IconIndex get their old values back in place, while the resource key
            // comes back at the end of the section spelled IconResource. This matches iniWriter
            // adding a missing key after the section's last line under the name it is given.
            // InfoTip and the ViewState section stay as they were.
            Assert.Equal(new[] {
                "[.ShellClassInfo]", "IconFile=old.ico", "IconIndex=2", "InfoTip=kept", "IconResource=old.dll,3",
                "[ViewState]", "Mode=4" }, File.ReadAllLines(ini("")));
            // keys with no backup are removed, and a folder without Desktop.ini gets none
            Assert.Equal(new[] { "[.ShellClassInfo]" }, File.ReadAllLines(ini("a")));
            Assert.False(File.Exists(ini("none")));
            // Three folders are walked, but only root and a held a Desktop.ini, and undo counts 2.
            Assert.Equal(2, c.inifiles);
        }

        [Fact]
        public void deleteIconKeepsTheBackups() {
            File.WriteAllLines(ini(""), new[] {
                "[.ShellClassInfo]", "IconResource=x.dll,1", "IconFile=x.ico", "IconFile.bak=y.ico", "IconIndex=0",
                "IconIndex.bak=1" });
            // Called on a single folder without a walk. The .bak keys survive because iniWriter
            // matches whole key names, so IconFile never matches IconFile.bak.
            new control().deleteIcon(new DirectoryInfo(_root));
            Assert.Equal(new[] { "[.ShellClassInfo]", "IconFile.bak=y.ico", "IconIndex.bak=1" }, File.ReadAllLines(ini("")));
        }
        #endregion undo and deleteIcon

        #region main window
        [Fact]
        public void goRunsTheModeOnTheChosenFolder() {
            string own = file("own.ico", icon);
            using (mainForm form = new mainForm()) {
                // Show makes the form visible, because Button.PerformClick raises Click only when
                // the button can be selected.
                form.Show();
                form.folderBox.Text = _root;
                form.modeBox.SelectedItem = modes.find;
                form.goButton.PerformClick();
                Assert.Equal(iconLines(own), File.ReadAllLines(ini("")));
                Assert.Equal(new[] { "Processing " + _root, "Set icon as " + own + ",0" }, form.logList.Items.Cast<string>());
                Assert.Equal("Count: 1", form.countLabel.Text);
                // with the box empty the log says so and nothing runs
                form.folderBox.Text = "";
                form.goButton.PerformClick();
                // Earlier lines remain because the list is never cleared between runs.
                Assert.Equal(new[] { "Processing " + _root, "Set icon as " + own + ",0", "Choose a folder first" },
                    form.logList.Items.Cast<string>());
            }
        }
        #endregion main window
    }
}
