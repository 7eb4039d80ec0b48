/*
 * Drives the Licensing form through its labels and link labels, with Ui answering the message and
 * file dialogs each link opens. The tests expect the form to load in the refused state and show a
 * 32-digit hexadecimal serial, which the send link copies to the clipboard and repeats in a
 * message. Licence files with a mismatched serial or unreadable XML are refused, and the saved
 * service log must name the invalid-serial state and a Close entry.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ML2Mini.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void LoadShowsTheRefusedStateAndTheSerialThatSendSerialCopies()
        {
            using (Licensing window = new Licensing())
            {
                window.Show();
                Assert.Equal("Kurulan Pogramla Lisans dosyas uyumsuz. Lisans dosyasн tekrar almanэz gerekiyor.", Ui.Find<Label>(window, "licenseStateLabel").Text);
                string serial = Ui.Find<Label>(window, "serialLabel").Text;
                Assert.Matches("^[0-9A-F]{32}$", serial);

                // Ui.Answer must be started before the click, because the message box blocks
                // inside Click. Its timer clicks OK and keeps the box text in Ui.Message.
                Ui.Answer("OK");
                Ui.Click(Ui.Find<LinkLabel>(window, "sendSerialLinkLabel"));
                // The clipboard and the message must both carry the exact serial that the label
                // shows after load.
                Assert.Equal("Serial : " + serial + " Nordwind", Clipboard.GetText());
                Assert.EndsWith("Serial : " + serial + " Nordwind", Ui.Message);
            }
        }

        [Fact]
        public void SendSerialSaysSoWhenNoSerialWasRead()
        {
            // The form is never shown here, so its load step does not run and no serial is read
            // before the link is clicked.
            using (Licensing window = new Licensing())
            {
                Ui.Answer("OK");
                Ui.Click(Ui.Find<LinkLabel>(window, "sendSerialLinkLabel"));
                Assert.Equal("Serial bilgisi alinamadi.", Ui.Message);
            }
        }

        /// <summary>
        /// The first content parses but holds a serial that does not match the card. The second is
        /// truncated XML and cannot be read at all.
        /// </summary>
        [Theory]
        [InlineData("<licence serial=\"00\"/>", "BASARISIZ: Lisans dosyasindaki bilgiler DiscBox Kartindaki Serial bilgisi ile uyumlu degil.")]
        [InlineData("<licence", "Lisans dosyasэ okunamadэ!")]
        public void UpdateFromFileIsCheckedAndRefused(string content, string message)
        {
            // Both cases reuse one temp path, and WriteAllText overwrites it, so each case checks
            // only its own content.
            string path = Path.Combine(Path.GetTempPath(), "ml2mini-lisans.xml");
            File.WriteAllText(path, content);
            using (Licensing window = new Licensing())
            {
                window.Show();
                // The answers are queued in the order the dialogs appear: the file dialog gets the
                // path typed into its name box, then OK closes the resulting message.
                Ui.Answer("Open", path);
                Ui.Answer("OK");
                Ui.Click(Ui.Find<LinkLabel>(window, "updateLicenseLinkLabel"));
                Assert.Equal(message, Ui.Message);
            }
        }

        [Fact]
        public void SaveLogWritesTheServiceLog()
        {
            string path = Path.Combine(Path.GetTempPath(), "ml2mini-log.txt");
            // Deleting first ensures the read below sees only what this run saved.
            File.Delete(path);
            using (Licensing window = new Licensing())
            {
                window.Show();
                Ui.Answer("Save", path);
                Ui.Click(Ui.Find<LinkLabel>(window, "saveLogLinkLabel"));
            }
            // The file is read after the window is disposed, and the test expects it to hold both
            // the invalid-serial state and a Close entry.
            string log = File.ReadAllText(path);
            Assert.Contains("LicenseFileStateInvalidSerial", log);
            Assert.Contains("Close", log);
        }
    }
}
