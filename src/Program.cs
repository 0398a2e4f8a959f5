using System;
using System.Windows.Forms;

namespace Cyritra
{
    static class Program
    {
        /// <summary>
        /// A usage error closes, and so disposes, the form in its constructor: that form is not
        /// run, and its exit code is still returned.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            atFileDownloaderForm form = new atFileDownloaderForm(args);
            if (!form.IsDisposed)
                Application.Run(form);
            return form.GetExitCode();
        }
    }
}
