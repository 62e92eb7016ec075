using System.Windows.Forms;

namespace Brimerel.Prometheus
{
    /// <summary>
    /// Classes that should provide help for a panel
    /// must implement this interface if they exist as class within a propertry page
    /// or inherit IWizardPanelContent if they exist as a wizard panel
    /// </summary>
	public interface IPanelHelp
    {
        /// <summary>
        /// Will be called when the class can provide help for 
        /// a particular control 
        /// </summary>
        /// <param name="c"></param>
		void Help(Control c);
        /// <summary>
        /// Will be called when the help button is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
		void ButtonHelp_Click(object sender, System.EventArgs e);
        /// <summary>
        /// Will be called when the mouse cursor changes his state
        /// to the help state and the user clicks on a component
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="hlpevent"></param>
		void Panel_HelpRequested(object sender, System.Windows.Forms.HelpEventArgs hlpevent);
	}
}
