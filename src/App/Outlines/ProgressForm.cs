/*
 * Builds a fixed-size, screen-centered window with no title-bar buttons that shows a message, a
 * marquee progress bar, an elapsed-time label and a Cancel button. The form does no timing or
 * cancelling of its own: callers push the time through UpdateElapsed and act on the Cancelled
 * event. A click on Cancel disables the button, relabels it and raises Cancelled. Because the
 * button is never re-enabled, the event fires at most once per form. As with any WinForms control,
 * UpdateElapsed must run on the form's UI thread.
 */
using System.Drawing;
using System.Windows.Forms;

namespace App.Outlines;
using Messages = DimensionArranger.AutoCAD.Messages;

internal sealed class ProgressForm : Form
{
    private readonly Label _elapsedLabel;
    private readonly Button _cancelButton;

    /// <summary>
    /// Creates a progress window with elapsed-time and cancellation controls.
    /// </summary>
    /// <param name="title">Window title.</param>
    /// <param name="message">Progress message displayed in the body.</param>
    public ProgressForm(string title, string message)
    {
        Text = title;
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // With no control box the title bar has no close button, so the Cancel button is the
        // visible way to ask for cancellation.
        ControlBox = false;
        Font = new Font(Messages.FontFamily, 9F);
        ClientSize = new Size(420, 150);
        MinimumSize = new Size(420, 150);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(16)
        };
        // The two fixed rows take 28 and 30 pixels, and the footer takes the rest. With a client
        // height of 150 and 16 pixels of padding on each side, that leaves 150 - 32 - 58 = 60
        // pixels.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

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
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 2, 0, 0)
        };
        // The elapsed label stretches across the free width, while the button column sizes to the
        // button, which is at least 112 by 30 pixels.
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _elapsedLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = Messages.ElapsedTimeEllipsis,
            TextAlign = ContentAlignment.MiddleLeft
        };
        _cancelButton = new Button
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            AutoSize = true,
            MinimumSize = new Size(112, 30),
            Text = Messages.Cancel,
            UseVisualStyleBackColor = true
        };
        _cancelButton.Click += CancelButtonOnClick;

        footer.Controls.Add(_elapsedLabel, 0, 0);
        footer.Controls.Add(_cancelButton, 1, 0);
        layout.Controls.Add(messageLabel, 0, 0);
        layout.Controls.Add(progressBar, 0, 1);
        layout.Controls.Add(footer, 0, 2);
        Controls.Add(layout);
    }

    /// <summary>
    /// Raised when the user requests cancellation.
    /// </summary>
    public event EventHandler? Cancelled;

    /// <summary>
    /// Updates the elapsed-time display.
    /// </summary>
    /// <param name="elapsed">Elapsed operation time to display.</param>
    public void UpdateElapsed(TimeSpan elapsed)
    {
        // TotalSeconds keeps the fraction, so 1.5 seconds passes 1.5 to the format string before
        // the prefix and suffix are added.
        _elapsedLabel.Text = $"{Messages.ElapsedPrefix}{elapsed.TotalSeconds.ToString(Messages.ElapsedSecondsFormat)}{Messages.ElapsedSuffix}";
    }

    private void RequestCancellation()
    {
        // The button is disabled before the event is raised, so a second click cannot raise
        // Cancelled again while handlers run synchronously.
        _cancelButton.Enabled = false;
        _cancelButton.Text = Messages.Cancelling;
        // With no subscriber, a click only changes the button's state and text.
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    private void CancelButtonOnClick(object? sender, EventArgs eventArgs)
    {
        RequestCancellation();
    }
}
