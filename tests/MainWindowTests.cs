/*
 * Exercises the ML2Mini main window through its named controls. Connecting and disconnecting an
 * adapter flips the device state label, and writing with no adapter open is refused with a
 * message. Writing a 1 MiB image for a chosen ECU type reports storages and requests and fills the
 * progress bar. The licence link opens a Licensing form, and the installed fault handler shows an
 * unhandled thread exception in a message box. Each dialog is answered by a Ui timer started
 * before the click that blocks on it.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ML2Mini.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void StartsAndConnectsAnAdapterThroughItsControls()
        {
            using (ML2Mini window = new ML2Mini())
            {
                window.Show();
                Label state = Ui.Find<Label>(window, "deviceStateLabel");
                Assert.Equal("Cihaz bagli degil", state.Text);

                // The adapter kind must be selected before Connect, because Connect opens
                // whichever kind is selected and the state label follows the result.
                Ui.Find<ComboBox>(window, "deviceTypeComboBox").SelectedItem = CarAPILib.DeviceType.cdtJ2534Drivers;
                Ui.Find<Button>(window, "connectButton").PerformClick();
                Assert.Equal("Cihaz bagli", state.Text);

                Ui.Find<Button>(window, "disconnectButton").PerformClick();
                Assert.Equal("Cihaz bagli degil", state.Text);
            }
        }

        [Fact]
        public void WriteIsRefusedWithNoAdapterOpen()
        {
            using (ML2Mini window = new ML2Mini())
            {
                window.Show();
                Ui.Answer("OK");
                Ui.Find<Button>(window, "writeButton").PerformClick();
                Assert.Equal("Cihaz bagli degil. Once cihazi baglayin.", Ui.Message);
                // The status label stays at its idle text, so the refused write never began.
                Assert.Equal("Hazir", Ui.Find<Label>(window, "statusLabel").Text);
            }
        }

        [Fact]
        public void WriteRunsEveryStorageOfTheChosenEcuThroughTheAdapter()
        {
            string imagePath = Path.Combine(Path.GetTempPath(), "ml2mini-image.bin");
            // The image is 1048576 zero bytes, enough to cover every region this ECU type writes;
            // the request count asserted below follows from those region sizes.
            File.WriteAllBytes(imagePath, new byte[1048576]);
            using (ML2Mini window = new ML2Mini())
            {
                window.Show();
                // Connect runs here with whatever adapter kind the combo box starts with.
                Ui.Find<Button>(window, "connectButton").PerformClick();
                // The ECU combo box holds enum names as strings, so the selection must be the
                // ToString form.
                Ui.Find<ComboBox>(window, "ecuComboBox").SelectedItem = ECUType.ME17_9_7_UAZ_M_ME_E4.ToString();

                Ui.Answer("Open", imagePath);
                Ui.Answer("OK");
                Ui.Find<Button>(window, "writeButton").PerformClick();

                // Each of the four regions: erase (2), transfer start, blocks of 240, transfer end,
                // verify (2).
                Assert.Equal("Yazma tamamlandi: 4 dizi, 4190 istek gonderildi.", Ui.Message);
                // 100 is a ProgressBar's default maximum, so a full bar means all four storages
                // were run.
                Assert.Equal(100, Ui.Find<ProgressBar>(window, "writeProgressBar").Value);
            }
        }

        [Fact]
        public void LicenceLinkOpensTheLicensingWindow()
        {
            using (ML2Mini window = new ML2Mini())
            {
                window.Show();
                Form shown = null;
                // The Licensing window blocks the click until it closes. This timer polls the open
                // forms every 20 ms, records the Licensing form and closes it so Click can return.
                Timer timer = new Timer { Interval = 20 };
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form is Licensing)
                        {
                            timer.Stop();
                            shown = form;
                            form.Close();
                            return;
                        }
                    }
                };
                timer.Start();
                Ui.Click(Ui.Find<LinkLabel>(window, "licensingLinkLabel"));
                Assert.NotNull(shown);
            }
        }

        [Fact]
        public void FaultHandlerShowsAnUnhandledException()
        {
            // Install must come before the exception so the handler is already attached.
            // OnThreadException then calls it at once, and the pending OK answers its message box.
            Launcher.FaultHandler.Install();
            Ui.Answer("OK");
            Application.OnThreadException(new IOException("adapter lost"));
            Assert.Contains("adapter lost", Ui.Message);
        }
    }
}
