using System;
using System.Windows.Forms;

namespace MomentumControl
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Visual styles must be enabled before any control is created, so this runs before the
            // form is built.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MomentumForm());
        }
    }
}
