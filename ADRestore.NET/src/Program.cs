/*
 * Starts the WinForms message loop on a new MainForm.
 */
using System;
using System.Windows.Forms;

namespace ADRestore.NET
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run( new MainForm() );
        }
    }
}
