/*
 * A form that is never shown but owns a window handle. Other code can send custom window messages
 * to that handle to activate or exit the application controller, or, in dev builds only, to crash
 * it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Security.Permissions;
using System.Windows.Forms;

namespace Desktop
{
    public class ApplicationHiddenWindow : Form
    {
        private ApplicationHiddenWindow _instance;
        private System.ComponentModel.IContainer components;

        public ApplicationHiddenWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Windows message handler for our hidden form, so that we can send a
        /// local message to perform an activate.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        protected override void WndProc(ref Message m)
        {
            // Each custom message is acted on and then still passed to the base WndProc. The crash
            // message is ignored outside dev builds.
            if (m.Msg == Win32.WM_ACTIVATE_QUIP)
            {
                ApplicationController.Instance.Activate();
            }
            else if (m.Msg == Win32.WM_EXIT_QUIP)
            {
                ApplicationController.Instance.Exit();
            }
            else if (m.Msg == Win32.WM_CRASH_QUIP && Build.IsDevBuild())
            {
                throw new Exception();
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Keeps the form hidden whatever value is requested. The handle is created on the first
        /// call so that messages can still arrive.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (_instance == null)
            {
                CreateHandle();
                _instance = this;
            }
            base.SetVisibleCore(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(12f, 25f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(274, 229);
            this.Name = "ApplicationHiddenWindow";
            this.ResumeLayout(false);
        }
    }
}
