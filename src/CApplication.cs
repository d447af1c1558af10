/*
 * Runs the application through the Visual Basic application framework as a single instance: the
 * first process shows Form1 and ends when it closes, while a later launch hands its command line
 * to the running Form1 and brings it to the front.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;
using System.Threading;

namespace CalreVo
{
    class CApplication : WindowsFormsApplicationBase
    {
        public CApplication()
        {
            this.IsSingleInstance = true;
            this.EnableVisualStyles = true;
            this.ShutdownStyle = Microsoft.VisualBasic.ApplicationServices.ShutdownMode.AfterMainFormCloses;
        }

        protected override void OnCreateMainForm()
        {
            this.MainForm = new Form1();
        }

        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
        {
            base.OnStartupNextInstance(eventArgs);
            eventArgs.BringToForeground = true;
            String[] s = new String[eventArgs.CommandLine.Count];
            eventArgs.CommandLine.CopyTo(s, 0);
            // Arguments arriving before the main form exists are dropped.
            if (MainForm == null)
                return;

            try
            {
                // dieser delegate wird benötigt, aus diesem Thread eine Funktion im Main-Thread aufzurufen
                // das passierte irgendwie in der Vater-Methode nicht automatisch
                Form1.uebernehmeStartParameterDelegate myDelegate = new Form1.uebernehmeStartParameterDelegate(((Form1)MainForm).uebernehmeStartParameter);
                // The delegate runs uebernehmeStartParameter synchronously on the current thread;
                // any exception it throws is discarded.
                myDelegate(s);
            }
            catch
            {
            }
        }
    }
}
