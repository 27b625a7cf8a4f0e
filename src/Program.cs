/*
 * The start: sets the main thread, starts the browser engine, loads the saved accounts and runs
 * the application until its last window closes.
 */
using System;
using System.Windows.Forms;
using CefSharp;

namespace Desktop
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Check.SetMainThread();
            Cef.Initialize(new CefSettings());
            Accounts.Instance.Load();
            Application.Run(ApplicationController.Instance);
            Cef.Shutdown();
        }
    }
}
