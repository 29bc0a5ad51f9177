using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace GARLATIX
{
    static class Program
    {
        private const int ATTACH_PARENT_PROCESS = -1;
        [DllImport("kernel32.dll")]
        public static extern bool AttachConsole(int dwProcessID);

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Output goes to the console that launched the program. The result is ignored, so a
            // start without a parent console still opens the window; under Mono the call throws (no
            // kernel32 entry point) and output already goes to the launching console.
            try { AttachConsole(ATTACH_PARENT_PROCESS); } catch (TypeLoadException) { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Command-line arguments are handed to the main form unchanged.
            Application.Run(new MainForm(args));
        }
    }
}
