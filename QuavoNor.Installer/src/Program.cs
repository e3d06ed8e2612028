/*
 * Starts a Windows Forms application with visual styles and runs SetupWindow until closed.
 */
using System;
using System.Windows.Forms;

namespace QuavoNor.Installer
{
    static class Program { [STAThread] static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); using (var window = new SetupWindow()) Application.Run(window); } }
}
