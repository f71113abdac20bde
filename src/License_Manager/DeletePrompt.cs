using System;
using System.Drawing;
using System.Windows.Forms;

namespace License_Manager
{
    /// <summary>
    /// Windows Forms confirmation shown before licenses are deleted. ShowDialog returns
    /// DialogResult.OK when the user confirms and DialogResult.Cancel otherwise.
    /// </summary>
    public class DeletePrompt : Form
    {
        const int margin = 12;
        const int messageWidth = 400;

        private Label lblMessage;
        private Button btnOK;
        private Button btnCancel;

        public DeletePrompt(string promptMessage)
        {
            Text = Properties.Resources.messageBoxCaption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            lblMessage = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(messageWidth, 0),
                Location = new Point(margin, margin),
                Text = promptMessage ?? ""
            };

            btnOK = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Size = new Size(75, 23)
            };

            btnCancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Size = new Size(75, 23)
            };

            // Give the label the wrapped size of the message (an AutoSize label stays one line high
            // under Mono), then lay out the buttons under it, right aligned.
            Size messageSize = lblMessage.GetPreferredSize(new Size(messageWidth, 0));
            lblMessage.AutoSize = false;
            lblMessage.Size = messageSize;
            int contentWidth = Math.Max(Math.Max(messageSize.Width, 250), btnOK.Width + btnCancel.Width + 6);
            int buttonTop = margin + messageSize.Height + margin;
            btnCancel.Location = new Point(margin + contentWidth - btnCancel.Width, buttonTop);
            btnOK.Location = new Point(btnCancel.Left - 6 - btnOK.Width, buttonTop);

            Controls.Add(lblMessage);
            Controls.Add(btnOK);
            Controls.Add(btnCancel);

            AcceptButton = btnOK;
            CancelButton = btnCancel;

            ClientSize = new Size(contentWidth + 2 * margin, buttonTop + btnOK.Height + margin);
        }
    }
}
