using System;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace WelteNex
{
    static class Program
    {
        /// <summary>
        /// A first argument "true", in any case, starts a sync as soon as the window is up; the
        /// AppRestarter passes "True".
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool syncAtStart = args.Length > 0 && args[0].Equals("true", StringComparison.OrdinalIgnoreCase);
            Application.Run(new QuarazoSyncClient(syncAtStart));
        }
    }
}
