/*
 * Checks that TitleToolTip takes its title from the control it is shown for. A control's own title
 * is used, and the label inside the panel, which has no title of its own, shows the panel's title.
 * The form, which has no title, a disabled control and a globally switched-off tooltip all give an
 * empty title. A Popup handler records whether the popup was cancelled.
 */
using System.Windows.Forms;
using Brimerel.Prometheus.Client;
using Xunit;

namespace Brimerel.Prometheus.Tests
{
    public class ToolTipTests
    {
        [Fact]
        public void TitleFollowsTheControl()
        {
            using (Form form = new Form())
            using (TitleToolTip tip = new TitleToolTip())
            {
                Panel panel = new Panel();
                Label inner = new Label();
                Button button = new Button();
                panel.Controls.Add(inner);
                form.Controls.Add(panel);
                form.Controls.Add(button);
                tip.SetToolTip(panel, "Panel title", "panel text");
                tip.SetToolTip(button, "Button title", "button text");
                // Showing the form first gives the controls window handles, which ToolTip.Show
                // needs in order to display a tip.
                form.Show();

                bool cancelled = false;
                // Captures Cancel from the latest Popup event; the later asserts read it after
                // showing tips on the disabled button and with tips switched off.
                tip.Popup += (sender, e) => cancelled = e.Cancel;

                tip.Show("text", button);
                Assert.Equal("Button title", tip.ToolTipTitle);
                Assert.Equal("button text", tip.GetToolTip(button));
                tip.Show("text", inner);
                Assert.Equal("Panel title", tip.ToolTipTitle);
                tip.Show("text", form);
                Assert.Equal("", tip.ToolTipTitle);

                button.Enabled = false;
                tip.Show("text", button);
                Assert.Equal("", tip.ToolTipTitle);
                Assert.True(cancelled);

                // GloballyEnabled is static, so it is restored in finally to keep other tests from
                // seeing tips switched off.
                TitleToolTip.GloballyEnabled = false;
                try
                {
                    tip.Show("text", panel);
                    Assert.True(cancelled);
                    Assert.Equal("", tip.ToolTipTitle);
                }
                finally
                {
                    TitleToolTip.GloballyEnabled = true;
                }
            }
        }
    }
}
