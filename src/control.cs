using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace IconAnyFolder {
    delegate void contolLogHandler(control source, string log);

    [Flags]
    public enum modes {
        find = 1,
        undo = 2,
        delete = 4,
        count = 8
    }
    
    internal class control {
        private string _startPath = "";
        private string _foundIcon = "";
        int _inifiles = 0;
        private const string section = ".ShellClassInfo";

        #region properties
        public string startPath {
            get { return _startPath; }
            // A path that does not exist is stored as empty, so pathExists and processFolder fail
            // for it instead of walking a missing folder.
            set { _startPath = value; if (!pathExists()) _startPath = ""; }
        }
        public int inifiles {
            get { return _inifiles; }
        }
        private modes _mode;
        public modes mode {
            get { return _mode; }
            set { _mode = value; }
        }

        #endregion properties

        #region contructors
        public control() {
        }
        #endregion constructors

        #region DLL imports
        // The SHChangeNotify function tells the system that a system event has occurred.  
        // Specifically in this exmaple we're interested in telling explorer to refresh icons
        // http://pinvoke.net/default.aspx/shell32.SHChangeNotify
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
        private static extern void SHChangeNotify(int wEventId, int uFlags,
            [MarshalAs(UnmanagedType.LPWStr)] string dwItem1, IntPtr dwItem2);

        // http://www.pinvoke.net/default.aspx/shell32.extracticonex -- C#
        [DllImport("Shell32.dll", EntryPoint = "ExtractIconEx")]
        public static extern int ExtractIconEx(string libName, int iconIndex,     // a zero-based index
            IntPtr[] largeIcon, IntPtr[] smallIcon, int nIcons);    // number of icons to extract
        #endregion DLL imports

        #region Folder/Files Processing
        public bool pathExists() {
            if (_startPath.Length < 1) return false;
            DirectoryInfo dir = new DirectoryInfo(_startPath);
            return dir.Exists;
        }

        // from a start path, process file from top folder, recursively or just current folder
        public bool processFolder(Boolean bRecursive) {
            // The counter is reset for each run, so inifiles reports only the latest walk.
            _inifiles = 0;
            if (!pathExists()) return false;
            // set a starting directory
            DirectoryInfo dir = new DirectoryInfo(_startPath);
            // this will recursively go through all the subfolders
            return processFolders(dir, bRecursive);
        }

        // from a start path, process file from top folder, recursively or just current folder
        private bool processFolders(DirectoryInfo dir, Boolean bRecursive) {
            bool bRet = false, bRecRet = false;
            string foundContents="";
            contolLog(this, "Processing " + dir.FullName);
            _foundIcon = "";
            // This matches the mode exactly, not by flag. A combination other than the ones listed
            // does nothing to the folder, but the walk still recurses.
            switch(_mode) {
                case modes.find:
                    foundContents = findIcon(dir);
                    break;
                case modes.undo:
                    undoIcon(dir);
                    break;
                case modes.delete:
                    deleteFiles(dir);
                    break;
                case modes.count:
                    _inifiles++;
                    break;
                case (modes.find|modes.undo):
                    break;
            }
            // Recursive
            // go into subfolders and then check all files within
            // iterate through each subdirectory; without recursion there are none to walk
            DirectoryInfo[] subDirects = bRecursive ? dir.GetDirectories() : new DirectoryInfo[0];
            // Subfolders are handled before their parent is written. A parent that found no icon
            // of its own takes the one a subfolder left in _foundIcon.
            foreach (DirectoryInfo subDirect in subDirects) {
                bRecRet = processFolders(subDirect, bRecursive);
                if (bRecRet = (foundContents.Length < 1)) 
                    foundContents = _foundIcon;
            }
            // Only find mode fills foundContents, so undo, delete and count never write an icon
            // here.
            if (foundContents.Length > 0) {
                // store icon info
                bRet = setIcon(dir, foundContents);
                // This hands the icon up to the parent level, since each call clears _foundIcon at
                // its start.
                _foundIcon = foundContents;
            }
            // This is false when no icon was set, even though the subfolders were processed.
            return bRet;
        }

        // find a .ico or .exe to use as an icon
        // just return 1st one we see with expected content, recursively
        private string findIcon(DirectoryInfo dir) {
            // Files are tried in order of preference: folder-named .ico, folder-named .exe, .ico
            // or .exe whose name contains the folder name, then any .ico, then any .exe.
            FileInfo[] icoFiles = dir.GetFiles(dir.Name + ".ico");
            // The ",0" suffix is the icon index that setIcon splits off again.
            if (icoFiles.Length > 0) return icoFiles[0].FullName + ",0";
            // if not .ico named foldername, then try foldername.exe
            icoFiles = dir.GetFiles(dir.Name + ".exe");
            // A folder-named .exe must pass checkIcon, but a folder-named .ico is taken without
            // that check.
            if (icoFiles.Length > 0 && checkIcon(icoFiles[0].FullName)) return icoFiles[0].FullName + ",0";
            // if not, then try patches first.
            foreach (FileInfo ico in dir.GetFiles("*.ico")) {
                if (checkIcon(ico.FullName) && ico.Name.Contains(dir.Name)) return ico.FullName + ",0";
            }
            foreach (FileInfo ico in dir.GetFiles("*.exe")) {
                if (checkIcon(ico.FullName) && ico.Name.Contains(dir.Name)) return ico.FullName + ",0";
            }
            // if not, then try any .ico
            foreach (FileInfo ico in dir.GetFiles("*.ico")) {
                if (checkIcon(ico.FullName)) return ico.FullName + ",0";
            }
            // if not, then try any .exe
            foreach (FileInfo ico in dir.GetFiles("*.exe")) {
                if (checkIcon(ico.FullName)) return ico.FullName + ",0";
            }

            // fall back = give up
            return "";            
        }

        /// <summary>
        /// With null arrays and a count of zero, ExtractIconEx extracts nothing and returns how
        /// many icons the file holds, so zero means there is no usable icon.
        /// </summary>
        private bool checkIcon(string path) {
            string[] exclusions = { "unins" , "setup"};
            // when calling ExtractIconEx, a list of icon is returned
            int retCount = ExtractIconEx(path, 0, null, null, 0);
            if (retCount <= 0) return false;
            // double check filenames because of some gotchas
            foreach (string excl in exclusions)
                if (path.Contains(excl)) return false;
            return true;
        }

        // craft tghe desktop.ini file for a given folder
        private bool setIcon(DirectoryInfo dir, string icon) {
            char[] sep = { ',' };
            // the index follows the last comma, so a comma in the path stays in the path
            int comma = icon.LastIndexOfAny(sep);
            string[] icoParts = { icon.Substring(0, comma), icon.Substring(comma + 1) };
            // output filename
            string iniFile = dir.FullName + "\\Desktop.ini";
            // no output if there is no path, if the file is not there of is not .ico
            if (icoParts.Length > 0 && icoParts[0].Length < 1) return false;
            // order ine sorted by alpha? - seems to be default ordering
            icoParts[0] = sysEnvRe(icoParts[0]);
            if (icoParts.Length > 1 || !IsNumeric(icoParts[1])) icoParts[1] = "0";

            iniWriter iw = new iniWriter(iniFile);
            string sContent = iw.ReadValue(section, "IconResource");
            // IconResource is backed up and then removed, so the IconFile and IconIndex keys
            // written below are the ones left in place.
            if (sContent.Length > 0) iw.WriteValue(section, "IconResource.bak", sContent);
            iw.RemoveValue(section, "IconResource");
            sContent = iw.ReadValue(section, "IconFile");
            // The backup is skipped when the value is unchanged, so running again keeps the
            // earlier backup instead of overwriting it with the current icon.
            if (sContent.Length > 0 && sContent != icoParts[0]) iw.WriteValue(section, "IconFile.bak", sContent);
            // write IconFile
            iw.WriteValue(section, "IconFile", icoParts[0]);
            sContent = iw.ReadValue(section, "IconIndex");
            if (sContent.Length > 0) iw.WriteValue(section, "IconIndex.bak", sContent);
            iw.WriteValue(section, "IconIndex", icoParts[1]);
            // without the attributes the icon never takes effect, so that is no success
            if (!CompleteIconSetup(iniFile, dir.FullName)) return false;

            contolLog(this, "Set icon as " + icon);

            return true;
        }

        /// <summary>
        /// Each backup is removed after it is read. With no backup, the live key is removed,
        /// leaving the folder without a custom icon.
        /// </summary>
        public void undoIcon(DirectoryInfo dir) {
            // output filename
            string iniFile = dir.FullName + "\\Desktop.ini";
            string sContent = "";
            iniWriter iw = new iniWriter(iniFile);
            // backup IconResource
            sContent = iw.ReadValue(section, "IconResource.bak");
            iw.RemoveValue(section, "IconResource.bak");
            if (sContent.Length > 0) iw.WriteValue(section, "IconResource", sContent);
            else iw.RemoveValue(section, "IconResource");
            // backup IconFile
            sContent = iw.ReadValue(section, "IconFile.bak");
            iw.RemoveValue(section, "IconFile.bak");
            if (sContent.Length > 0) iw.WriteValue(section, "IconFile", sContent);
            else iw.RemoveValue(section, "IconFile");
            // backup IconIndex
            sContent = iw.ReadValue(section, "IconIndex.bak");
            iw.RemoveValue(section, "IconIndex.bak");
            if (sContent.Length > 0) iw.WriteValue(section, "IconIndex", sContent);
            else iw.RemoveValue(section, "IconIndex");

            CompleteIconSetup(iniFile, dir.FullName);
        }

        /// <summary>
        /// Only the live keys are removed. The .bak keys stay in place.
        /// </summary>
        public void deleteIcon(DirectoryInfo dir) {
            // output filename
            string iniFile = dir.FullName + "\\Desktop.ini";
            iniWriter iw = new iniWriter(iniFile);
            iw.RemoveValue(section, "IconResource");
            iw.RemoveValue(section, "IconFile");
            iw.RemoveValue(section, "IconIndex");

            CompleteIconSetup(iniFile, dir.FullName);
        }

        public void deleteFiles(DirectoryInfo dir) {
            // output filename
            string iniFile = dir.FullName + "\\Desktop.ini";
            if (File.Exists(iniFile)) {
                contolLog(this, "Deleting " + iniFile);
                File.Delete(iniFile);
                _inifiles++;
            }
            // This is logged even when no file existed and nothing was deleted.
            contolLog(this, "Deleted " + iniFile);
        }


        /// <summary>
        /// An environment variable that is unset or empty is skipped, so it never replaces
        /// anything.
        /// </summary>
        private string sysEnvRe(string path) {
            string[] envs = { "APPDATA", "ALLUSERSPROFILE", "USERPROFILE", "ProgramFiles", "SystemRoot" };
            foreach (string env in envs) {
                string envValue = Environment.GetEnvironmentVariable(env);
                if (!string.IsNullOrEmpty(envValue)) path = path.Replace(envValue, "%" + env + "%");
            }
            return path;
        }

        /// <summary>
        /// Any value Convert.ToInt32 accepts counts as numeric, including null, which converts to
        /// 0.
        /// </summary>
        private bool IsNumeric(object value) {
            bool ret = false;
            try {
                Convert.ToInt32(value);
                ret = true;
            } catch { }
            return ret;
        }

        private bool CompleteIconSetup(string filename, string dirname) {
            // perform finishing steps for enabling the folder icons to both:
            // 1. Directory  - directory with icon content
            // 2. ini file   - ini file to configure directory
            // perform steps for BOTH the ini file and the directory which contains it
            try {
                // The ini file gets Hidden and System, and the folder gets System. If any of these
                // attributes is missing, the settings file does not take effect for the folder.
                File.SetAttributes(filename, File.GetAttributes(filename) | FileAttributes.Hidden);
                File.SetAttributes(filename, File.GetAttributes(filename) | FileAttributes.System);
                File.SetAttributes(dirname, File.GetAttributes(dirname) | FileAttributes.System);
                // recalculate icon cache stuff once completed
                refreshIconCache(filename, dirname);
                // This counts only setups that got through the attribute steps. When any step
                // throws, the count stays unchanged and false is returned.
                _inifiles++;
                return true;
            } catch {
                return false;
            }
        }

        private void refreshIconCache(string filename, string dirname) {
            // refresh the icon cache - so it will pick up the new icon
            // see http://stackoverflow.com/questions/12894/is-there-a-way-to-make-windows-refresh-a-folders-icon/13361#13361

            SHChangeNotify(0x00000800, 5, dirname, IntPtr.Zero);
            // 0x800 marks the folder as updated and 0x2000 marks the ini item as updated. Flag 5
            // means the item is a wide-character path.
            SHChangeNotify(0x00002000, 5, filename, IntPtr.Zero);
            // A global association change makes Explorer reload its icons. It takes no item, so
            // the flags are 0.
            SHChangeNotify(0x08000000, 0, "", IntPtr.Zero);
        }
        #endregion Folder/Files Processing

        #region Delegate Handlers
        public event contolLogHandler contolLog;
        #endregion Delegate Handlers
    }
}
