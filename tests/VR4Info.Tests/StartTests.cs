/*
 * Checks the main window's starting state: the title, ECU selected and the FTDI option checked. It
 * also checks that the Clear DTCs button follows the unit choice, enabled only for SRS.
 */
using System.Windows.Forms;
using Xunit;

namespace VR4Info.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowOpensOnEcuOverFtdiAndOffersClearDtcsOnlyForSrs()
        {
            using (Window window = new Window())
            {
                ComboBox units = window.Find<ComboBox>("cboAddress");
                Button clearDtcs = window.Find<Button>("btnClearDTCs");

                // The title is compared as one whole string, so any change to it fails this test.
                Assert.Equal("VR4Info v1.0 by ALRIRIO - www.nortevan.com", window.Form.Text);
                Assert.Equal("ECU", units.Text);
                Assert.True(window.Find<RadioButton>("optFTDI").Checked);
                Assert.False(clearDtcs.Enabled);

                // Setting SelectedItem alone, with no click, must be enough to update the button's
                // Enabled state before the next assert.
                units.SelectedItem = "SRS";
                Assert.True(clearDtcs.Enabled);
                units.SelectedItem = "TCU";
                Assert.False(clearDtcs.Enabled);
            }
        }
    }
}
