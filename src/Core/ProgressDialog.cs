/*
 * Shows a fixed-size WinForms window with a message, a marquee bar that animates without reporting
 * a percentage, an elapsed-time label and a cancel button. The caller pushes time text through
 * ShowElapsed and listens to Cancelled. Cancelling does not close the form: the button disables
 * itself, shows a cancelling caption and raises the event, leaving the owner to stop the work and
 * close the dialog. With ControlBox off the title bar has no close button, so the cancel button is
 * the dialog's only stop request.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Core
{
    internal sealed class ProgressDialog : Form
    {
        private readonly Label _timerLabel;
        private readonly Button _cancelButton;

        public ProgressDialog(string title, string message)
        {
            Text = title;
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            Font = new Font(CadConstants.DefaultFontName, 9f);
            ClientSize = new Size(420, 150);
            MinimumSize = new Size(420, 150);

            // Three rows: a 28-pixel message row, a 30-pixel bar row, and a footer taking the
            // remaining height.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(16)
            };

            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var messageLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = message,
                TextAlign = ContentAlignment.MiddleLeft
            };

            var progressBar = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 0, 8),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 25
            };

            var footerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 2, 0, 0)
            };

            // The timer label fills the spare width; the button column auto-sizes to the button.
            footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _timerLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = CadConstants.ProgressInitialText,
                TextAlign = ContentAlignment.MiddleLeft
            };

            _cancelButton = new Button
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                AutoSize = true,
                MinimumSize = new Size(112, 30),
                Text = CadConstants.ProgressCancelText,
                UseVisualStyleBackColor = true
            };
            _cancelButton.Click += OnCancelClick;

            footerLayout.Controls.Add(_timerLabel, 0, 0);
            footerLayout.Controls.Add(_cancelButton, 1, 0);

            layout.Controls.Add(messageLabel, 0, 0);
            layout.Controls.Add(progressBar, 0, 1);
            layout.Controls.Add(footerLayout, 0, 2);

            Controls.Add(layout);
        }

        public event EventHandler? Cancelled;

        /// <summary>
        /// Passes TotalSeconds as a double, so the format string decides how many fractional
        /// seconds show; as a WinForms control update, it belongs on the UI thread.
        /// </summary>
        public void ShowElapsed(TimeSpan elapsed)
        {
            _timerLabel.Text = string.Format(CadConstants.ProgressElapsedFormat, elapsed.TotalSeconds);
        }

        private void OnCancelClick(object? sender, EventArgs e)
        {
            RequestCancellation();
        }

        /// <summary>
        /// Disabling the button first means repeated clicks raise Cancelled at most once from the
        /// button.
        /// </summary>
        private void RequestCancellation()
        {
            _cancelButton.Enabled = false;
            _cancelButton.Text = CadConstants.ProgressCancellingText;
            Cancelled?.Invoke(this, EventArgs.Empty);
        }
    }
}
