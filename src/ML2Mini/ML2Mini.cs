/*
 * Main window that opens a diagnostics adapter, fills the ECU box with one writer per ECUType plus
 * two fixed writers, and on write reads an image file. It asks the chosen writer for a list of
 * exchange storages and runs them one at a time through the protocol manager with that writer's
 * protocol data. The connect and disconnect buttons are re-enabled from the adapter's actual state
 * after each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using CarAPILib;
using CarExchangeStorageLib;

namespace ML2Mini
{
    /// <summary>
    /// The main window: connects an adapter, builds the chosen ECU's write sequence from an image
    /// file and runs it through the adapter, and opens the licence window.
    /// </summary>
    public class ML2Mini : Form
    {
        private IContainer components;

        private System.Windows.Forms.Label deviceTypeCaptionLabel;
        private System.Windows.Forms.Label deviceNameCaptionLabel;
        private System.Windows.Forms.Label deviceParameterCaptionLabel;
        private System.Windows.Forms.Label deviceStateLabel;
        private System.Windows.Forms.Label ecuCaptionLabel;
        private System.Windows.Forms.Label statusLabel;
        private ComboBox deviceTypeComboBox;
        private ComboBox ecuComboBox;
        private TextBox deviceNameTextBox;
        private TextBox deviceParameterTextBox;
        private Button connectButton;
        private Button disconnectButton;
        private Button writeButton;
        private ProgressBar writeProgressBar;
        private LinkLabel licensingLinkLabel;
        private OpenFileDialog imageOpenFileDialog;

        private readonly CarAPIUtilities.CarAPIUtilities carAPIUtilities = new CarAPIUtilities.CarAPIUtilities();
        /// <summary>
        /// Kept index-aligned with ecuComboBox.Items by AddWriter, so the selected combo index
        /// picks the matching writer; add writers only through AddWriter.
        /// </summary>
        private readonly List<ECUHelper> writers = new List<ECUHelper>();

		public ML2Mini()
		{
			InitializeComponent();
			foreach (DeviceType deviceType in Enum.GetValues(typeof(DeviceType)))
			{
				deviceTypeComboBox.Items.Add(deviceType);
			}
			deviceTypeComboBox.SelectedIndex = 0;
			AddWriter(new CarExchangeProtocol.ExchangeProtocolWriter(), "ExchangeProtocol");
			AddWriter(new EcuFlash.EcuFlashProtocol(), "EcuFlash");
			// Resulting order: ExchangeProtocol at index 0, EcuFlash at 1, then the ECUType values
			// from index 2 on.
			foreach (ECUType ecuType in Enum.GetValues(typeof(ECUType)))
			{
				AddWriter(new EcuProtocol.Me17SequenceWriter { ecuType = ecuType }, ecuType.ToString());
			}
			ecuComboBox.SelectedIndex = 0;
			ShowDeviceState();
		}

		private void AddWriter(ECUHelper writer, string name)
		{
			writers.Add(writer);
			ecuComboBox.Items.Add(name);
		}

		private void ShowDeviceState()
		{
			bool opened = carAPIUtilities.DeviceOpened();
			deviceStateLabel.Text = opened ? "Cihaz bagli" : "Cihaz bagli degil";
			connectButton.Enabled = !opened;
			disconnectButton.Enabled = opened;
		}

		private void ConnectButton_Click(object sender, EventArgs e)
		{
			// Whether or not opening succeeds, the state below is re-read, so the buttons match
			// the device.
			if (!carAPIUtilities.OpenDevice((DeviceType)deviceTypeComboBox.SelectedItem, deviceNameTextBox.Text, deviceParameterTextBox.Text))
			{
				MessageBox.Show("Cihaz baglanamadi: " + deviceTypeComboBox.SelectedItem, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			ShowDeviceState();
		}

		private void DisconnectButton_Click(object sender, EventArgs e)
		{
			carAPIUtilities.CloseDevice();
			ShowDeviceState();
		}

		/// <summary>
		/// Builds the chosen writer's sequence from the image and runs its storages in order; the
		/// first storage that fails stops the write.
		/// </summary>
		private void WriteButton_Click(object sender, EventArgs e)
		{
			if (!carAPIUtilities.DeviceOpened())
			{
				MessageBox.Show("Cihaz bagli degil. Once cihazi baglayin.");
				return;
			}
			// Cancelling the dialog leaves everything unchanged.
			if (DialogResult.OK != imageOpenFileDialog.ShowDialog())
			{
				return;
			}
			byte[] image = File.ReadAllBytes(imageOpenFileDialog.FileName);
			ECUHelper writer = writers[ecuComboBox.SelectedIndex];
			List<IExchangeStorage> sequence = new List<IExchangeStorage>();
			// No variables are passed; a false result stops before anything is sent.
			if (!writer.GenerateWriteSequence(ref sequence, image, null))
			{
				statusLabel.Text = "Yazma dizisi olusturulamadi.";
				MessageBox.Show(statusLabel.Text);
				return;
			}
			uint requestCount = 0;
			for (int index = 0; index < sequence.Count; index++)
			{
				// The protocol data is fetched again for each storage, and the first storage that
				// fails aborts the rest.
				if (!carAPIUtilities.protocolManager.ExecuteSequence(writer.GetProtocolData(), sequence[index]))
				{
					statusLabel.Text = "Yazma basarisiz: dizi " + (index + 1) + " / " + sequence.Count;
					MessageBox.Show(statusLabel.Text);
					return;
				}
				// The request total is summed only for the final status text.
				requestCount += sequence[index].count;
				// With 3 storages the bar reads 33 after the first (100×1/3 truncated), 66 after
				// the second and 100 after the last.
				ShowProgress(new ProgressEventArgs(ProgressEventArgs.TaskType.GenerateSequence, 100f * (index + 1) / sequence.Count));
			}
			statusLabel.Text = "Yazma tamamlandi: " + sequence.Count + " dizi, " + requestCount + " istek gonderildi.";
			MessageBox.Show(statusLabel.Text);
		}

		private void ShowProgress(ProgressEventArgs progress)
		{
			// The cast truncates toward zero, and the value stays within the bar's default range
			// of 0 to 100.
			writeProgressBar.Value = (int)progress.progress;
			statusLabel.Text = "Yaziliyor... %" + writeProgressBar.Value;
			// The loop runs on the UI thread, so the label is repainted explicitly to show
			// progress during the write.
			statusLabel.Refresh();
		}

		private void LicensingLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// A form shown with ShowDialog is not disposed when it closes, so the using block
			// releases it.
			using (Licensing licensing = new Licensing())
			{
				licensing.ShowDialog(this);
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

		private void InitializeComponent()
		{
            this.deviceTypeCaptionLabel = new System.Windows.Forms.Label();
            this.deviceNameCaptionLabel = new System.Windows.Forms.Label();
            this.deviceParameterCaptionLabel = new System.Windows.Forms.Label();
            this.deviceStateLabel = new System.Windows.Forms.Label();
            this.ecuCaptionLabel = new System.Windows.Forms.Label();
            this.statusLabel = new System.Windows.Forms.Label();
            this.deviceTypeComboBox = new System.Windows.Forms.ComboBox();
            this.ecuComboBox = new System.Windows.Forms.ComboBox();
            this.deviceNameTextBox = new System.Windows.Forms.TextBox();
            this.deviceParameterTextBox = new System.Windows.Forms.TextBox();
            this.connectButton = new System.Windows.Forms.Button();
            this.disconnectButton = new System.Windows.Forms.Button();
            this.writeButton = new System.Windows.Forms.Button();
            this.writeProgressBar = new System.Windows.Forms.ProgressBar();
            this.licensingLinkLabel = new System.Windows.Forms.LinkLabel();
            this.imageOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();
            // 
            // deviceTypeCaptionLabel
            // 
            this.deviceTypeCaptionLabel.AutoSize = true;
            this.deviceTypeCaptionLabel.Location = new System.Drawing.Point(12, 15);
            this.deviceTypeCaptionLabel.Name = "deviceTypeCaptionLabel";
            this.deviceTypeCaptionLabel.Text = "Cihaz tipi :";
            // 
            // deviceTypeComboBox
            // 
            this.deviceTypeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.deviceTypeComboBox.Location = new System.Drawing.Point(110, 12);
            this.deviceTypeComboBox.Name = "deviceTypeComboBox";
            this.deviceTypeComboBox.Size = new System.Drawing.Size(160, 21);
            this.deviceTypeComboBox.TabIndex = 0;
            // 
            // deviceNameCaptionLabel
            // 
            this.deviceNameCaptionLabel.AutoSize = true;
            this.deviceNameCaptionLabel.Location = new System.Drawing.Point(12, 42);
            this.deviceNameCaptionLabel.Name = "deviceNameCaptionLabel";
            this.deviceNameCaptionLabel.Text = "Cihaz adi :";
            // 
            // deviceNameTextBox
            // 
            this.deviceNameTextBox.Location = new System.Drawing.Point(110, 39);
            this.deviceNameTextBox.Name = "deviceNameTextBox";
            this.deviceNameTextBox.Size = new System.Drawing.Size(160, 20);
            this.deviceNameTextBox.TabIndex = 1;
            // 
            // deviceParameterCaptionLabel
            // 
            this.deviceParameterCaptionLabel.AutoSize = true;
            this.deviceParameterCaptionLabel.Location = new System.Drawing.Point(12, 68);
            this.deviceParameterCaptionLabel.Name = "deviceParameterCaptionLabel";
            this.deviceParameterCaptionLabel.Text = "Parametre :";
            // 
            // deviceParameterTextBox
            // 
            this.deviceParameterTextBox.Location = new System.Drawing.Point(110, 65);
            this.deviceParameterTextBox.Name = "deviceParameterTextBox";
            this.deviceParameterTextBox.Size = new System.Drawing.Size(160, 20);
            this.deviceParameterTextBox.TabIndex = 2;
            // 
            // connectButton
            // 
            this.connectButton.Location = new System.Drawing.Point(280, 10);
            this.connectButton.Name = "connectButton";
            this.connectButton.Size = new System.Drawing.Size(110, 23);
            this.connectButton.TabIndex = 3;
            this.connectButton.Text = "Baglan";
            this.connectButton.Click += new System.EventHandler(this.ConnectButton_Click);
            // 
            // disconnectButton
            // 
            this.disconnectButton.Location = new System.Drawing.Point(280, 37);
            this.disconnectButton.Name = "disconnectButton";
            this.disconnectButton.Size = new System.Drawing.Size(110, 23);
            this.disconnectButton.TabIndex = 4;
            this.disconnectButton.Text = "Baglantiyi kes";
            this.disconnectButton.Click += new System.EventHandler(this.DisconnectButton_Click);
            // 
            // deviceStateLabel
            // 
            this.deviceStateLabel.AutoSize = true;
            this.deviceStateLabel.Location = new System.Drawing.Point(280, 68);
            this.deviceStateLabel.Name = "deviceStateLabel";
            this.deviceStateLabel.Text = "...";
            // 
            // ecuCaptionLabel
            // 
            this.ecuCaptionLabel.AutoSize = true;
            this.ecuCaptionLabel.Location = new System.Drawing.Point(12, 104);
            this.ecuCaptionLabel.Name = "ecuCaptionLabel";
            this.ecuCaptionLabel.Text = "ECU :";
            // 
            // ecuComboBox
            // 
            this.ecuComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ecuComboBox.Location = new System.Drawing.Point(110, 101);
            this.ecuComboBox.Name = "ecuComboBox";
            this.ecuComboBox.Size = new System.Drawing.Size(160, 21);
            this.ecuComboBox.TabIndex = 5;
            // 
            // writeButton
            // 
            this.writeButton.Location = new System.Drawing.Point(280, 99);
            this.writeButton.Name = "writeButton";
            this.writeButton.Size = new System.Drawing.Size(110, 23);
            this.writeButton.TabIndex = 6;
            this.writeButton.Text = "ECU'ya yaz";
            this.writeButton.Click += new System.EventHandler(this.WriteButton_Click);
            // 
            // writeProgressBar
            // 
            this.writeProgressBar.Location = new System.Drawing.Point(12, 134);
            this.writeProgressBar.Name = "writeProgressBar";
            this.writeProgressBar.Size = new System.Drawing.Size(378, 18);
            // 
            // statusLabel
            // 
            this.statusLabel.AutoSize = true;
            this.statusLabel.Location = new System.Drawing.Point(12, 160);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Text = "Hazir";
            // 
            // licensingLinkLabel
            // 
            this.licensingLinkLabel.AutoSize = true;
            this.licensingLinkLabel.Location = new System.Drawing.Point(12, 186);
            this.licensingLinkLabel.Name = "licensingLinkLabel";
            this.licensingLinkLabel.TabIndex = 7;
            this.licensingLinkLabel.TabStop = true;
            this.licensingLinkLabel.Text = "Lisans Kontrol";
            this.licensingLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LicensingLinkLabel_LinkClicked);
            // 
            // imageOpenFileDialog
            // 
            this.imageOpenFileDialog.Filter = "Imaj Dosyasi (*.bin)|*.bin|Tum Dosyalar (*.*)|*.*";
            // 
            // ML2Mini
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(402, 210);
            this.Controls.Add(this.deviceTypeCaptionLabel);
            this.Controls.Add(this.deviceTypeComboBox);
            this.Controls.Add(this.deviceNameCaptionLabel);
            this.Controls.Add(this.deviceNameTextBox);
            this.Controls.Add(this.deviceParameterCaptionLabel);
            this.Controls.Add(this.deviceParameterTextBox);
            this.Controls.Add(this.connectButton);
            this.Controls.Add(this.disconnectButton);
            this.Controls.Add(this.deviceStateLabel);
            this.Controls.Add(this.ecuCaptionLabel);
            this.Controls.Add(this.ecuComboBox);
            this.Controls.Add(this.writeButton);
            this.Controls.Add(this.writeProgressBar);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.licensingLinkLabel);
            this.Name = "ML2Mini";
            this.Text = "ML2Mini";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
	}
}
