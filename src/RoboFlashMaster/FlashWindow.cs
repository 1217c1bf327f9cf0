/*
 * Runs the firmware flashing window: picking a board fills the image path with that board's
 * default, the user may browse to another file, and Flash sends the board into DFU through
 * DfuUpdate.EnterDfu, then hands the board and path to DfuUpdate.Run. The Flash button stays
 * disabled from that hand-off until Run invokes the callback it was given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RoboSharpControl;

namespace RoboFlashMaster
{
    /// Update Firmware: pick the board and the image, M997 into DFU, then the DFU log window.
    internal sealed class FlashWindow : Form
    {
        private readonly ComboBox boardBox = new ComboBox();
        private readonly TextBox pathBox = new TextBox();
        private readonly Button flashButton = new Button();
        private readonly Label statusLabel = new Label();

        /// <summary>
        /// Hides the inherited Show; each call creates and shows a new modeless window and keeps no
        /// reference to it.
        /// </summary>
        public static new void Show()
        {
            Form window = new FlashWindow();
            window.Show();
        }

        private FlashWindow()
        {
            Text = "RoboFlashMaster";
            Font = UiStyle.Face;
            Size = new Size(900, 300);
            StartPosition = FormStartPosition.CenterScreen;

            boardBox.DropDownStyle = ComboBoxStyle.DropDownList;
            boardBox.Location = new Point(12, 12);
            boardBox.Width = 300;
            boardBox.Items.Add(DfuUpdate.BoardTitle(DfuBoard.H743));
            boardBox.Items.Add(DfuUpdate.BoardTitle(DfuBoard.F407));
            // Any board change overwrites whatever path the user typed or browsed with that
            // board's default image path.
            boardBox.SelectedIndexChanged += delegate { pathBox.Text = DfuUpdate.DefaultBinPath(Board); };

            pathBox.Location = new Point(12, 70);
            pathBox.Width = 720;
            Button browse = new Button();
            browse.Text = "...";
            browse.Location = new Point(744, 66);
            browse.Size = new Size(120, 44);
            browse.Click += OnBrowse;

            flashButton.Text = "Flash";
            flashButton.Font = UiStyle.FaceBold;
            flashButton.Location = new Point(12, 130);
            flashButton.Size = new Size(180, 48);
            flashButton.Click += OnFlash;

            statusLabel.AutoSize = false;
            statusLabel.Location = new Point(210, 136);
            statusLabel.Size = new Size(660, 80);

            Controls.Add(boardBox);
            Controls.Add(pathBox);
            Controls.Add(browse);
            Controls.Add(flashButton);
            Controls.Add(statusLabel);
            // Set only after the SelectedIndexChanged handler is attached, so the handler fires
            // here and pathBox starts with the first board's default path.
            boardBox.SelectedIndex = 0;
        }

        private DfuBoard Board
        {
            // Index 1 is the F407 entry, added second; any other index, including -1 for no
            // selection, maps to H743.
            get { return boardBox.SelectedIndex == 1 ? DfuBoard.F407 : DfuBoard.H743; }
        }

        private void OnBrowse(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Firmware (*.dfu;*.bin)|*.dfu;*.bin|All files (*.*)|*.*";
                // Preselects the current path, so the dialog opens on the chosen or default image.
                dialog.FileName = pathBox.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    pathBox.Text = dialog.FileName;
            }
        }

        private void OnFlash(object sender, EventArgs e)
        {
            string message;
            try
            {
                message = DfuUpdate.EnterDfu(Board, null);
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            // A null result from EnterDfu is taken as success and shows the sent note; otherwise
            // the returned text or the exception message is shown.
            statusLabel.Text = message ?? "M997 sent to " + DfuUpdate.BoardTitle(Board);
            flashButton.Enabled = false;
            // Run is called whatever EnterDfu returned.
            DfuUpdate.Run(this, Board, pathBox.Text, delegate { flashButton.Enabled = true; });
        }
    }
}
