/*
 * Starts the Windows Forms app on a single-threaded apartment thread, enabling visual styles, then
 * runs the main workstation window until it closes.
 */
using System;
using System.Windows.Forms;

namespace PICSWorkstation
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new PICSWorkstationMain());
        }
    }
}
