/*
 * Runs the Windows Forms message loop with a new 更新程序 form as the main window.
 */
using System;
using System.Windows.Forms;

namespace PSOBBLauncher
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new 更新程序());
        }
    }
}
