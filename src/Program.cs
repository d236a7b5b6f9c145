/*
 * Starts the Windows Forms message loop on the MOD_PROVISIONING form.
 */
using System;
using System.Windows.Forms;

namespace MOD_PROVISIONING
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MOD_PROVISIONING());
        }
    }
}
