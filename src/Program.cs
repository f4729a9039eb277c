/*
 * Turns on visual styles, then runs the main window's message loop until it closes.
 */
using System;
using System.Windows.Forms;

namespace IconAnyFolder {
    static class program {
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new mainForm());
        }
    }
}
