/*
 * Shows the license state read from a hardware device and lets the user copy the device serial,
 * apply a license file, or export a log. Loading the form and applying a license both use the same
 * order: start the device API on a fixed path, read the device GUID, release the device, then open
 * the utility object with that GUID. Each handler makes its own device and utility objects and
 * closes the utility itself. A successful license upload calls the load handler again so the
 * labels show the new state.
 */
using ML2Mini;
using System;
using System.Windows.Forms;
using System.Drawing;
using ServiceAPILib;
using System.ComponentModel;

namespace ML2Mini
{
    public class Licensing: Form
    {
        /// <summary>
        /// Dispose releases this container only when it is non-null.
        /// </summary>
        private IContainer components;

        private System.Windows.Forms.Label sentLabel;
        private System.Windows.Forms.Label licenseStateLabel;
        private System.Windows.Forms.Label licenseStateCaptionLabel;
        private System.Windows.Forms.Label serialLabel;
        private LinkLabel sendSerialLinkLabel;
        private LinkLabel updateLicenseLinkLabel;
        private OpenFileDialog licenseOpenFileDialog;
        private SaveFileDialog logSaveFileDialog;
        private TabControl mainTabControl;
        private TabPage licenseTabPage;
        private TabPage settingsTabPage;
        private LinkLabel saveLogLinkLabel;

		public Licensing()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Fills licenseStateLabel from the utility's LicenseFileState and serialLabel from the
		/// device serial, or "..." when the state hides the serial. The utility is closed at the
		/// end.
		/// </summary>
		private void Licensing_Load(object sender, EventArgs e)
		{
			DiscoAPILib.IDevice device = new DiscoAPILib.CoDiscoAPIClass();
			string deviceName = "";
			// Both strings are passed by ref, so InitEx may change them. deviceName is shown in
			// the failure message.
			string deviceParameters = "\\\\.\\SENSELOCKRFTSER01";
			if (!device.InitEx(ref deviceName, ref deviceParameters, DiscoAPILib.DeviceOpenMode.DeviceOpenModeShared, DiscoAPILib.DeviceUpdateMode.DeviceUpdateModeNone))
			{
				MessageBox.Show("Cihaz baslatilamadi: " + deviceName + " - cihaz baglantisini kontrol edin.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
			// The GUID is copied out before Uninit releases the device. It is the only value
			// passed on to the utility's Open.
			byte[] deviceGuid = (byte[])device.GUID;
			device.Uninit();
			ServiceAPILib.CoSenselockUtilityClass senselock = new ServiceAPILib.CoSenselockUtilityClass();
			try
			{
				// Open may return false or throw. Either way the handler shows a message and
				// returns, so the labels keep their current text.
				if (!senselock.Open(deviceGuid))
				{
					MessageBox.Show("HATA LOGI ALINAMIYOR");
					return;
				}
			}
			catch (Exception)
			{
				MessageBox.Show("Lisans cihazina erisim hatasi!");
				return;
			}
			// Stays empty except in the terminal-app-version state, where " - " and the update
			// index are added after the serial.
			string updateIndexText = "";
			bool showSerial = false;
			ServiceAPILib.LicenseFileStateInfo state = senselock.LicenseFileState;
			// The valid state, the two invalid-serial states and the version-conditional state all
			// show the serial. The listed states and any other value fall to default, which hides
			// it.
			switch (state)
			{
				case LicenseFileStateInfo.LicenseFileStateValid:
					licenseStateLabel.Text = "CLV'nin istenen modлlerde kullanэlmasэ iзin licence dosyasэ geзerli.";
					showSerial = true;
					break;
				case LicenseFileStateInfo.LicenseFileStateInvalidSC:
				case LicenseFileStateInfo.LicenseFileStateInvalidSerial:
					licenseStateLabel.Text = "Kurulan Pogramla Lisans dosyas uyumsuz. Lisans dosyasн tekrar almanэz gerekiyor.";
					showSerial = true;
					break;
				case LicenseFileStateInfo.LicenseFileStateValidIfTerminalAppVersionRight:
					licenseStateLabel.Text = "CLV'nin istenen modлlerde kullanэlmasэ iзin Security Terminal Uygulamasэ sileceksiniz ve sadece VP SERVICE uygulamasэ luabilirsiniz";
					updateIndexText = " - " + senselock.LicenseFileUpdateIndex;
					showSerial = true;
					break;
				case LicenseFileStateInfo.LicenseFileStateInvalidCRC16:
				case LicenseFileStateInfo.LicenseFileStateInvalidLfuoChange:
				case LicenseFileStateInfo.LicenseFileStateTerminalAppMissing:
				default:
					licenseStateLabel.Text = "CLV'nin istenen modllerde kullanmas iin licence dosyas geerli deil.";
					showSerial = false;
					break;
			}
			if (showSerial)
			{
				// Example: serial bytes {0x0A, 0xFF} become "0AFF". In the version-conditional
				// state with update index 3, the result is "0AFF - 3".
				serialLabel.Text = string.Join(string.Empty, Array.ConvertAll((byte[])senselock.deviceSerial, ByteToHex)) + updateIndexText;
			}
			else
			{
				// "..." is the marker that SendSerialLinkLabel_LinkClicked checks to refuse
				// copying.
				serialLabel.Text = "...";
			}
			senselock.Close();
		}

		private void SendSerialLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			if (serialLabel.Text == "...")
			{
				MessageBox.Show("Serial bilgisi alinamadi.");
				return;
			}
			// The same text is put on the clipboard and shown in the message box.
			string serialText = "Serial : " + serialLabel.Text + " " + "Nordwind";
			Clipboard.SetText(serialText);
			MessageBox.Show("Serial'i kopyalayin. Sonra bu mail adresine yapityp gonderin: mail : destek@nordwind.example " + serialText);
		}

		/// <summary>
		/// Runs only if the user confirms the file dialog. It repeats the load handler's
		/// device-open steps, then loads the chosen XML and asks the utility to check it against
		/// the device.
		/// </summary>
		private void UpdateLicenseLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			if (DialogResult.OK == licenseOpenFileDialog.ShowDialog())
			{
                DiscoAPILib.IDevice device = new DiscoAPILib.CoDiscoAPIClass();
                string deviceName = "";
                string deviceParameters = "\\\\.\\SENSELOCKRFTSER01";
                if (!device.InitEx(ref deviceName, ref deviceParameters, DiscoAPILib.DeviceOpenMode.DeviceOpenModeShared, DiscoAPILib.DeviceUpdateMode.DeviceUpdateModeNone))
                {
                    MessageBox.Show("Cihaz baslatilamadi: " + deviceName + " - cihaz baglantisini kontrol edin.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                byte[] deviceGuid = (byte[])device.GUID;
                device.Uninit();
                ServiceAPILib.CoSenselockUtilityClass senselock = new ServiceAPILib.CoSenselockUtilityClass();
                try
                {
                    if (!senselock.Open(deviceGuid))
                    {
                        MessageBox.Show("HATA LOGI ALINAMIYOR");
                        return;
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Lisans cihazina erisim hatasi!");
                    return;
                }

				MSXML2.IXMLDOMDocument licenseDocument = new MSXML2.DOMDocumentClass();
				// Turns off resolving external definitions while MSXML parses the chosen file.
				licenseDocument.resolveExternals = false;
				try
				{
					// If loading throws, the utility is closed before returning, because the
					// handler has already opened it.
					licenseDocument.load(licenseOpenFileDialog.FileName);
				}
				catch (Exception)
				{
					MessageBox.Show("Lisans dosyasэ okunamadэ!");
					senselock.Close();
					return;
				}

                // Only the document's first child is checked, and that same node is uploaded
                // later.
                ServiceAPILib.LicenseFileStateInfo state = senselock.CheckUpdateFile(licenseDocument.firstChild as ServiceAPILib.IXMLDOMNode);
                // A valid state means a license is already in place, so the file is rejected. The
                // version-conditional state is the only case that shows no message here.
                switch (state)
                {
                    case LicenseFileStateInfo.LicenseFileStateValid:
                        MessageBox.Show("BASARISIZ: Zaten gecerli bir lisans dosyasi var.");
                        break;
                    case LicenseFileStateInfo.LicenseFileStateInvalidSerial:
                        MessageBox.Show("BASARISIZ: Lisans dosyasindaki bilgiler DiscBox Kartindaki Serial bilgisi ile uyumlu degil.");
                        break;
                    case LicenseFileStateInfo.LicenseFileStateInvalidLfuoChange:
                        MessageBox.Show("BASARISIZ: Lisans dosyasi sw modullerinden herhangi birisi ile uyumlu degil");
                        break;
                    case LicenseFileStateInfo.LicenseFileStateValidIfTerminalAppVersionRight:
                        break;
                    default:
                        MessageBox.Show("BASARISIZ: Lisans dosyasindaki bilgiler tutarli degil");
                        break;
                }

                // The utility is closed before Licensing_Load runs, because that handler opens its
                // own instance. This order refreshes both labels before the success message
                // appears.
                if (LicenseFileStateInfo.LicenseFileStateValidIfTerminalAppVersionRight == state)
                {
                    senselock.UploadUpdate(licenseDocument.firstChild as ServiceAPILib.IXMLDOMNode);
                    senselock.Close();
                    Licensing_Load(null, null);
                    MessageBox.Show("Lisans dosyasi basariyla yuklenmistir. Lisans kontrolu yeniden baslatiliyor.");
                }
                else
                {
                    senselock.Close();
                }
			}
		}

		/// <summary>
		/// The log helper is created only after the user confirms a target path, and then writes
		/// the log to that file.
		/// </summary>
		private void SaveLogLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			ServiceAPILib.CoLogHelper logHelper = default(CoLogHelper);
			if (DialogResult.OK == logSaveFileDialog.ShowDialog())
			{
				logHelper = new ServiceAPILib.CoLogHelperClass();
				logHelper.ExportToFile(logSaveFileDialog.FileName);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds two tab pages and wires the three link handlers and Load. Both serialLabel and
		/// licenseStateLabel start as "...", which the send handler treats as no serial.
		/// </summary>
		private void InitializeComponent()
		{
            this.sentLabel = new System.Windows.Forms.Label();
            this.licenseStateLabel = new System.Windows.Forms.Label();
            this.licenseStateCaptionLabel = new System.Windows.Forms.Label();
            this.serialLabel = new System.Windows.Forms.Label();
            this.sendSerialLinkLabel = new System.Windows.Forms.LinkLabel();
            this.updateLicenseLinkLabel = new System.Windows.Forms.LinkLabel();
            this.licenseOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.logSaveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.mainTabControl = new System.Windows.Forms.TabControl();
            this.licenseTabPage = new System.Windows.Forms.TabPage();
            this.settingsTabPage = new System.Windows.Forms.TabPage();
            this.saveLogLinkLabel = new System.Windows.Forms.LinkLabel();
            this.mainTabControl.SuspendLayout();
            this.licenseTabPage.SuspendLayout();
            this.settingsTabPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // sentLabel
            // 
            this.sentLabel.AutoSize = true;
            this.sentLabel.Location = new System.Drawing.Point(6, 34);
            this.sentLabel.Name = "sentLabel";
            this.sentLabel.Size = new System.Drawing.Size(150, 13);
            this.sentLabel.TabIndex = 0;
            this.sentLabel.Text = "Serial bilgilerini yetkili kiшiye gцnderdim.";
            // 
            // licenseStateLabel
            // 
            this.licenseStateLabel.AutoSize = true;
            this.licenseStateLabel.Location = new System.Drawing.Point(162, 34);
            this.licenseStateLabel.Name = "licenseStateLabel";
            this.licenseStateLabel.Size = new System.Drawing.Size(10, 13);
            this.licenseStateLabel.TabIndex = 1;
            this.licenseStateLabel.Text = "...";
            // 
            // licenseStateCaptionLabel
            // 
            this.licenseStateCaptionLabel.AutoSize = true;
            this.licenseStateCaptionLabel.Location = new System.Drawing.Point(6, 12);
            this.licenseStateCaptionLabel.Name = "licenseStateCaptionLabel";
            this.licenseStateCaptionLabel.Size = new System.Drawing.Size(156, 13);
            this.licenseStateCaptionLabel.TabIndex = 2;
            this.licenseStateCaptionLabel.Text = "Alэnan dosyanэn geзerlilik durumu :";
            // 
            // serialLabel
            // 
            this.serialLabel.AutoSize = true;
            this.serialLabel.Location = new System.Drawing.Point(162, 12);
            this.serialLabel.Name = "serialLabel";
            this.serialLabel.Size = new System.Drawing.Size(10, 13);
            this.serialLabel.TabIndex = 3;
            this.serialLabel.Text = "...";
            // 
            // sendSerialLinkLabel
            // 
            this.sendSerialLinkLabel.AutoSize = true;
            this.sendSerialLinkLabel.Location = new System.Drawing.Point(6, 58);
            this.sendSerialLinkLabel.Name = "sendSerialLinkLabel";
            this.sendSerialLinkLabel.Size = new System.Drawing.Size(155, 13);
            this.sendSerialLinkLabel.TabIndex = 4;
            this.sendSerialLinkLabel.TabStop = true;
            this.sendSerialLinkLabel.Text = "ПЯ Сlian Erdx Serial\'ini gцnder ПЯ";
            this.sendSerialLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.SendSerialLinkLabel_LinkClicked);
            // 
            // updateLicenseLinkLabel
            // 
            this.updateLicenseLinkLabel.AutoSize = true;
            this.updateLicenseLinkLabel.Location = new System.Drawing.Point(167, 58);
            this.updateLicenseLinkLabel.Name = "updateLicenseLinkLabel";
            this.updateLicenseLinkLabel.Size = new System.Drawing.Size(147, 13);
            this.updateLicenseLinkLabel.TabIndex = 5;
            this.updateLicenseLinkLabel.TabStop = true;
            this.updateLicenseLinkLabel.Text = "Doslyaмы ile lisans gunceleyinz";
            this.updateLicenseLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.UpdateLicenseLinkLabel_LinkClicked);
            // 
            // licenseOpenFileDialog
            // 
            this.licenseOpenFileDialog.FileName = "lisans.xml";
            this.licenseOpenFileDialog.Filter = "Lisand Dosyasi (*.xml)|*.xml";
            // 
            // logSaveFileDialog
            // 
            this.logSaveFileDialog.DefaultExt = "txt";
            this.logSaveFileDialog.Filter = "Txt Dosyasi (*.txt)|*.txt";
            // 
            // mainTabControl
            // 
            this.mainTabControl.Controls.Add(this.licenseTabPage);
            this.mainTabControl.Controls.Add(this.settingsTabPage);
            this.mainTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainTabControl.Location = new System.Drawing.Point(0, 0);
            this.mainTabControl.Name = "mainTabControl";
            this.mainTabControl.SelectedIndex = 0;
            this.mainTabControl.Size = new System.Drawing.Size(486, 126);
            this.mainTabControl.TabIndex = 7;
            // 
            // licenseTabPage
            // 
            this.licenseTabPage.Controls.Add(this.licenseStateCaptionLabel);
            this.licenseTabPage.Controls.Add(this.updateLicenseLinkLabel);
            this.licenseTabPage.Controls.Add(this.sentLabel);
            this.licenseTabPage.Controls.Add(this.sendSerialLinkLabel);
            this.licenseTabPage.Controls.Add(this.licenseStateLabel);
            this.licenseTabPage.Controls.Add(this.serialLabel);
            this.licenseTabPage.Location = new System.Drawing.Point(4, 22);
            this.licenseTabPage.Name = "licenseTabPage";
            this.licenseTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.licenseTabPage.Size = new System.Drawing.Size(478, 100);
            this.licenseTabPage.TabIndex = 0;
            this.licenseTabPage.Text = "Lisans Kontrol";
            this.licenseTabPage.UseVisualStyleBackColor = true;
            // 
            // settingsTabPage
            // 
            this.settingsTabPage.Controls.Add(this.saveLogLinkLabel);
            this.settingsTabPage.Location = new System.Drawing.Point(4, 22);
            this.settingsTabPage.Name = "settingsTabPage";
            this.settingsTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.settingsTabPage.Size = new System.Drawing.Size(478, 100);
            this.settingsTabPage.TabIndex = 1;
            this.settingsTabPage.Text = "Ayarlar";
            this.settingsTabPage.UseVisualStyleBackColor = true;
            // 
            // saveLogLinkLabel
            // 
            this.saveLogLinkLabel.AutoSize = true;
            this.saveLogLinkLabel.Location = new System.Drawing.Point(170, 35);
            this.saveLogLinkLabel.Name = "saveLogLinkLabel";
            this.saveLogLinkLabel.Size = new System.Drawing.Size(120, 13);
            this.saveLogLinkLabel.TabIndex = 7;
            this.saveLogLinkLabel.TabStop = true;
            this.saveLogLinkLabel.Text = "Черמ Лog Txt Kaydet Черמ";
            this.saveLogLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.SaveLogLinkLabel_LinkClicked);
            // 
            // Licensing
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(486, 126);
            this.Controls.Add(this.mainTabControl);
            this.Name = "Licensing";
            this.Text = "Nordwind Licence Kontrol";
            this.Load += new System.EventHandler(this.Licensing_Load);
            this.mainTabControl.ResumeLayout(false);
            this.licenseTabPage.ResumeLayout(false);
            this.licenseTabPage.PerformLayout();
            this.settingsTabPage.ResumeLayout(false);
            this.settingsTabPage.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Formats one byte as two uppercase hex digits, so 10 gives "0A" and 255 gives "FF". The
        /// fixed width keeps the joined serial unambiguous.
        /// </summary>
        private static string ByteToHex(byte e)
		{
			return e.ToString("X2");
		}
	}
}
