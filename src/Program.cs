/*
 * Runs the Inicio form, built from the command-line arguments, until it closes.
 */
using System;
using System.Windows.Forms;

namespace FirmaMultiBrowser
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new Inicio(args));
        }
    }
}
