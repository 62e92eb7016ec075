/*
 * Extends the WinForms ToolTip so each registered control carries its own title. SetToolTip
 * records a title per control, and the Popup handler picks the title of the nearest registered
 * control up the parent chain before the tip shows. A static switch and a disposed flag can cancel
 * every popup, and Dispose empties the table and pushes the delays to their maximum.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.ComponentModel.Design;

namespace Brimerel.Prometheus.Client
{
    // Since tool tips don't work on disabled controls, his class disables the ToolTip instead!
    [ProvideProperty("TitleToolTip", typeof(Control))]
    public class TitleToolTip : ToolTip, IExtenderProvider
    {
        class TitleAndText
        {
            internal String Title;
            internal String Text;

            internal TitleAndText(String title, String text)
            {
                Title = title;
                Text = text;
            }
        }


        /// <summary>
        /// Static, so setting it false cancels popups on every instance at once, not just this one.
        /// </summary>
        public static bool GloballyEnabled = true;
        bool m_disposed;



        public TitleToolTip()
        {
            this.Popup += new PopupEventHandler(this.TitleTooltip_Popup);
        }


        public TitleToolTip(IContainer container) : base(container)
        {
            this.Popup += new PopupEventHandler(this.TitleTooltip_Popup);
        }



        /// <summary>
        /// Called from Dispose; it sets the flag first, so a Popup raised during or after teardown
        /// is cancelled by the handler.
        /// </summary>
        void CleanupControlList()
        {
            this.m_disposed = true;
            this.m_table.Clear();
            this.ShowAlways = false;
            this.RemoveAll();
            this.InitialDelay = Int32.MaxValue;
            this.AutomaticDelay = Int32.MaxValue;
        }



        void TitleTooltip_Popup(object sender, PopupEventArgs e)
        {
            if (this.m_disposed || !GloballyEnabled)
            {
                e.Cancel = true;
                return;
            }

            Control control = e.AssociatedControl;
            // A disabled associated control gets its tip hidden and the popup cancelled, so no tip
            // shows for it.
            if (!control.Enabled)
            {
                this.Hide(e.AssociatedWindow);
                e.Cancel = true;
                return;
            }

            // A registered parent lends its title, e.g. an unregistered button inside a registered
            // panel shows the panel's title; the walk stops at the first ContainerControl, after
            // checking it, or at a self-parented control.
            while (control != null)
            {
                TitleAndText tt;

                if (this.m_table.TryGetValue(control, out tt))
                {
                    // Assigns only on change, so the title is left untouched when the same control
                    // pops up again.
                    if (this.ToolTipTitle != tt.Title)
                    {
                        this.ToolTipTitle = tt.Title;
                    }
                    return;
                }

                if (control is ContainerControl || control == control.Parent)
                {
                    break;
                }

                control = control.Parent;
            }

            // No registered control was found before the walk ended, so the tip shows without a
            // title.
            this.ToolTipTitle = null;
        }



        private Dictionary<System.Windows.Forms.Control, TitleAndText> m_table = new Dictionary<Control, TitleAndText>();
        public void SetToolTip(Control control, String title, String text)
        {
            // Indexer assignment replaces an earlier entry for the same control instead of
            // throwing.
            m_table[control] = new TitleAndText(title, text);
            base.SetToolTip(control, text);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            this.CleanupControlList();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        private System.ComponentModel.IContainer components;
    }
}
