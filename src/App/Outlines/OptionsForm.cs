/*
 * A fixed-size modal dialog that loads the settings of an OptionsSource into toggle-style radio
 * buttons and check boxes, lets the user change them, and copies them back when WriteSettings is
 * called. The constructor builds a nested TableLayoutPanel tree, then calls ReadSettings to set
 * the initial states. Only after that does it subscribe the four filter check boxes to
 * OnFilterChanged, and it runs ValidateFilters once so the warning label matches the loaded state.
 * While no filter box is checked, closing with OK is cancelled in OnFormClosing, but Cancel and
 * other closes still go through.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App.Outlines;

internal sealed class OptionsForm : Form
{
    /// <summary>
    /// These controls are kept as fields because ReadSettings, WriteSettings and the Selected*
    /// properties read or set their Checked state after the constructor has finished.
    /// </summary>
    private readonly RadioButton overwriteRadio;
    private readonly RadioButton appendRadio;
    private readonly CheckBox topCheckBox;
    private readonly CheckBox bottomCheckBox;
    private readonly CheckBox leftCheckBox;
    private readonly CheckBox rightCheckBox;
    private readonly RadioButton unsetRadio;
    private readonly RadioButton standardRadio;
    private readonly RadioButton compactRadio;
    private readonly RadioButton verboseRadio;
    private readonly RadioButton skipValidationRadio;
    private readonly RadioButton strictValidationRadio;
    private readonly TableLayoutPanel filterLayout;
    private readonly Label warningLabel;

    public OptionsForm(OptionsSource options)
    {
        Text = Messages.Messages.A();
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font(Messages.Messages.a(), 9f);
        // Minimum and maximum equal the outer size that holds this client size, so the absolute
        // row and column sizes below always fit.
        ClientSize = new Size(520, 398);
        MinimumSize = Size;
        MaximumSize = Size;

        // Outer grid with a header row, a content row and a button row.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(16, 14, 16, 14)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The content row takes all height the two AutoSize rows leave over.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var value = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(32, 38, 46),
            Text = Messages.Messages.B(),
            Margin = new Padding(0, 0, 0, 10)
        };

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 5,
            Margin = new Padding(0)
        };
        // The label column is 104 pixels wide, so the second column gets 520 - 32 padding - 104 =
        // 384 pixels. That is enough for the 82 + 148 + 82 = 312 pixel filter grid.
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The fixed row heights add up to 266. The 126-pixel row holds the filter grid's 34 + 52 +
        // 34 = 120 rows plus its 4-pixel bottom margin.
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 126F));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));

        // The radios are grouped by their parent panel, so each FlowLayoutPanel below forms its
        // own exclusive group. The widths are passed in per label because AutoSize is off.
        overwriteRadio = CreateToggleRadio(Messages.Messages.b(), 86);
        appendRadio = CreateToggleRadio(Messages.Messages.C(), 100);
        unsetRadio = CreateToggleRadio(Messages.Messages.c(), 70);
        standardRadio = CreateToggleRadio(Messages.Messages.D(), 92);
        compactRadio = CreateToggleRadio(Messages.Messages.d(), 70);
        verboseRadio = CreateToggleRadio(Messages.Messages.E(), 116);
        skipValidationRadio = CreateToggleRadio(Messages.Messages.e(), 112);
        strictValidationRadio = CreateToggleRadio(Messages.Messages.F(), 112);
        topCheckBox = CreateToggleCheckBox(Messages.Messages.f());
        bottomCheckBox = CreateToggleCheckBox(Messages.Messages.G());
        leftCheckBox = CreateToggleCheckBox(Messages.Messages.g());
        rightCheckBox = CreateToggleCheckBox(Messages.Messages.H());

        var writeModePanel = CreateFlowPanel();
        writeModePanel.Controls.Add(overwriteRadio);
        writeModePanel.Controls.Add(appendRadio);

        // A 3x3 grid places the top, left, right and bottom boxes around the center cell, which
        // holds the preview drawing.
        filterLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 3,
            Margin = new Padding(0, 0, 0, 4)
        };
        filterLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
        filterLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 148F));
        filterLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
        filterLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        filterLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        filterLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        AddCentered(filterLayout, topCheckBox, 1, 0);
        AddCentered(filterLayout, leftCheckBox, 0, 1);
        filterLayout.Controls.Add(new PreviewPanel(), 1, 1);
        AddCentered(filterLayout, rightCheckBox, 2, 1);
        AddCentered(filterLayout, bottomCheckBox, 1, 2);

        var exportKindPanel = CreateFlowPanel();
        exportKindPanel.Controls.Add(unsetRadio);
        exportKindPanel.Controls.Add(standardRadio);
        exportKindPanel.Controls.Add(compactRadio);
        exportKindPanel.Controls.Add(verboseRadio);

        var validationPanel = CreateFlowPanel();
        validationPanel.Controls.Add(skipValidationRadio);
        validationPanel.Controls.Add(strictValidationRadio);

        warningLabel = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(166, 74, 19),
            TextAlign = ContentAlignment.MiddleLeft,
            Text = string.Empty,
            Margin = new Padding(0)
        };

        AddRow(content, 0, Messages.Messages.h(), writeModePanel);
        AddRow(content, 1, Messages.Messages.I(), filterLayout);
        // An empty label fills the label column of the warning row, so warningLabel lines up with
        // the other value controls in column 1.
        content.Controls.Add(new Label(), 0, 2);
        content.Controls.Add(warningLabel, 1, 2);
        AddRow(content, 3, Messages.Messages.i(), exportKindPanel);
        AddRow(content, 4, Messages.Messages.J(), validationPanel);

        // With RightToLeft flow, ok is added first and sits at the right edge, and cancel sits to
        // its left. Ok's 8-pixel left margin provides the gap between them.
        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 0)
        };

        var ok = new Button
        {
            DialogResult = DialogResult.OK,
            Text = Messages.Messages.j(),
            MinimumSize = new Size(88, 30),
            UseVisualStyleBackColor = true,
            Margin = new Padding(8, 0, 0, 0)
        };

        var cancel = new Button
        {
            DialogResult = DialogResult.Cancel,
            Text = Messages.Messages.K(),
            MinimumSize = new Size(88, 30),
            UseVisualStyleBackColor = true,
            Margin = new Padding(0)
        };

        buttonPanel.Controls.Add(ok);
        buttonPanel.Controls.Add(cancel);

        // Enter and Esc trigger these buttons. Their DialogResult values close the modal form, and
        // that closing passes through OnFormClosing.
        AcceptButton = ok;
        CancelButton = cancel;

        layout.Controls.Add(value, 0, 0);
        layout.Controls.Add(content, 0, 1);
        layout.Controls.Add(buttonPanel, 0, 2);
        Controls.Add(layout);

        // Initial values are loaded before the CheckedChanged handlers are attached, so setting
        // the boxes here does not run OnFilterChanged.
        ReadSettings(options);

        topCheckBox.CheckedChanged += OnFilterChanged;
        bottomCheckBox.CheckedChanged += OnFilterChanged;
        leftCheckBox.CheckedChanged += OnFilterChanged;
        rightCheckBox.CheckedChanged += OnFilterChanged;

        FormClosing += OnFormClosing;

        // Run once explicitly, because no handler was attached during ReadSettings.
        ValidateFilters();
    }

    /// <summary>
    /// IsFlipOnly is derived rather than stored separately: it is true exactly when the checked
    /// boxes equal FilterFlags.All. Validation is Strict only when the strict radio is checked, and
    /// Skip otherwise.
    /// </summary>
    public void WriteSettings(OptionsSource options)
    {
        options.WriteMode = SelectedWriteMode;
        options.IsFlipOnly = SelectedFilters == FilterFlags.All;
        options.Flags = SelectedFilters;
        options.Kind = SelectedExportKind;
        options.ValidationMode = strictValidationRadio.Checked ? ValidationMode.Strict : ValidationMode.Skip;
    }

    /// <summary>
    /// If neither radio is checked, this falls back to Overwrite.
    /// </summary>
    private WriteMode SelectedWriteMode
    {
        get
        {
            return appendRadio.Checked ? WriteMode.Append : WriteMode.Overwrite;
        }
    }

    /// <summary>
    /// Maps top to Primary, bottom to Secondary, left to Tertiary and right to Quaternary. For
    /// example, with top and right checked the result is Primary | Quaternary, and with no box
    /// checked it is None.
    /// </summary>
    private FilterFlags SelectedFilters
    {
        get
        {
            FilterFlags result = FilterFlags.None;

            if (topCheckBox.Checked)
            {
                result |= FilterFlags.Primary;
            }

            if (bottomCheckBox.Checked)
            {
                result |= FilterFlags.Secondary;
            }

            if (leftCheckBox.Checked)
            {
                result |= FilterFlags.Tertiary;
            }

            if (rightCheckBox.Checked)
            {
                result |= FilterFlags.Quaternary;
            }

            return result;
        }
    }

    /// <summary>
    /// Checks the radios in order and falls back to Standard when none of unset, compact or verbose
    /// is checked.
    /// </summary>
    private ExportKind SelectedExportKind
    {
        get
        {
            if (unsetRadio.Checked)
            {
                return ExportKind.Unset;
            }

            if (compactRadio.Checked)
            {
                return ExportKind.Compact;
            }

            if (verboseRadio.Checked)
            {
                return ExportKind.Verbose;
            }

            return ExportKind.Standard;
        }
    }

    private static FlowLayoutPanel CreateFlowPanel()
    {
        return new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
    }

    /// <summary>
    /// Appearance.Button draws the radio as a push-style toggle. The fixed 28-pixel height keeps
    /// all toggles the same size within a row.
    /// </summary>
    private static RadioButton CreateToggleRadio(string text, int width)
    {
        return new RadioButton
        {
            Appearance = Appearance.Button,
            AutoSize = false,
            Text = text,
            TextAlign = ContentAlignment.MiddleCenter,
            Width = width,
            Height = 28,
            Margin = new Padding(0, 0, 6, 0),
            UseVisualStyleBackColor = true
        };
    }

    /// <summary>
    /// All four filter boxes share one 72-pixel width, which fits inside the 82-pixel side columns
    /// of the filter grid.
    /// </summary>
    private static CheckBox CreateToggleCheckBox(string text)
    {
        return new CheckBox
        {
            Appearance = Appearance.Button,
            AutoSize = false,
            Text = text,
            TextAlign = ContentAlignment.MiddleCenter,
            Width = 72,
            Height = 28,
            Margin = new Padding(0),
            UseVisualStyleBackColor = true
        };
    }

    /// <summary>
    /// With Anchor set to None, the TableLayoutPanel centers the control in its cell instead of
    /// pinning it to an edge.
    /// </summary>
    private static void AddCentered(TableLayoutPanel layout, Control control, int column, int row)
    {
        control.Anchor = AnchorStyles.None;
        layout.Controls.Add(control, column, row);
    }

    /// <summary>
    /// Puts a caption label in column 0 and the given control in column 1 of the given row.
    /// </summary>
    private static void AddRow(TableLayoutPanel layout, int row, string text, Control control)
    {
        var label = new Label
        {
            Dock = DockStyle.Fill,
            Text = text,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(70, 78, 88),
            Margin = new Padding(0, 0, 12, 6)
        };

        layout.Controls.Add(label, 0, row);
        layout.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Each pair or group of radios is set from one comparison, so exactly one radio per group ends
    /// up checked.
    /// </summary>
    private void ReadSettings(OptionsSource options)
    {
        overwriteRadio.Checked = options.WriteMode != WriteMode.Append;
        appendRadio.Checked = options.WriteMode == WriteMode.Append;

        // When IsFlipOnly is set, options.Flags is ignored and the boxes follow FilterFlags.All.
        // For example, if IsFlipOnly is true and Flags is Primary, every box whose flag is
        // contained in All is checked.
        FilterFlags current = options.IsFlipOnly ? FilterFlags.All : options.Flags;
        topCheckBox.Checked = current.HasFlag(FilterFlags.Primary);
        bottomCheckBox.Checked = current.HasFlag(FilterFlags.Secondary);
        leftCheckBox.Checked = current.HasFlag(FilterFlags.Tertiary);
        rightCheckBox.Checked = current.HasFlag(FilterFlags.Quaternary);

        unsetRadio.Checked = options.Kind == ExportKind.Unset;
        standardRadio.Checked = options.Kind == ExportKind.Standard;
        compactRadio.Checked = options.Kind == ExportKind.Compact;
        verboseRadio.Checked = options.Kind == ExportKind.Verbose;

        // If Kind matches none of the four listed values, Standard is selected. This matches the
        // fallback in SelectedExportKind.
        if (!unsetRadio.Checked && !standardRadio.Checked && !compactRadio.Checked && !verboseRadio.Checked)
        {
            standardRadio.Checked = true;
        }

        skipValidationRadio.Checked = options.ValidationMode != ValidationMode.Strict;
        strictValidationRadio.Checked = options.ValidationMode == ValidationMode.Strict;
    }

    /// <summary>
    /// Sets the warning text and reports whether the selection is acceptable. All gives true plus
    /// one message, a partial selection gives true with the label cleared, and None gives false
    /// plus another message.
    /// </summary>
    private bool ValidateFilters()
    {
        if (SelectedFilters == FilterFlags.All)
        {
            warningLabel.Text = Messages.Messages.k();
            return true;
        }

        if (SelectedFilters != FilterFlags.None)
        {
            warningLabel.Text = string.Empty;
            return true;
        }

        warningLabel.Text = Messages.Messages.L();
        return false;
    }

    private void OnFormClosing(object sender, FormClosingEventArgs e)
    {
        // The close is blocked only when the result is OK and ValidateFilters fails.
        // ValidateFilters also refreshes the warning text the user sees.
        if (DialogResult != DialogResult.OK || ValidateFilters())
        {
            return;
        }

        e.Cancel = true;
    }

    private void OnFilterChanged(object sender, EventArgs e)
    {
        ValidateFilters();
    }

    private sealed class PreviewPanel : Panel
    {
        /// <summary>
        /// Fills the center cell minus its margin. With the 148x52 cell this gives a 140x48 panel.
        /// </summary>
        public PreviewPanel()
        {
            Dock = DockStyle.Fill;
            Margin = new Padding(4, 2, 4, 2);
            BackColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            base.OnPaint(args);
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // The shape is inset 22 pixels horizontally and 14 vertically, and never gets smaller
            // than 24x16. For a 140x48 panel the shape sits at (22,14) with size 96x20, so its
            // right edge is at 118.
            var shape = new Rectangle(22, 14, Math.Max(24, Width - 44), Math.Max(16, Height - 28));

            using (var fillBrush = new SolidBrush(Color.FromArgb(250, 252, 253)))
            using (var outlinePen = new Pen(Color.FromArgb(52, 64, 84), 1.4f))
            using (var dimensionPen = new Pen(Color.FromArgb(8, 145, 178), 1.2f))
            using (var extensionPen = new Pen(Color.FromArgb(148, 163, 184), 1f))
            {
                args.Graphics.FillRectangle(fillBrush, shape);
                args.Graphics.DrawRectangle(outlinePen, shape);

                int topY = Math.Max(4, shape.Top - 8);
                args.Graphics.DrawLine(dimensionPen, shape.Left, topY, shape.Right, topY);
                args.Graphics.DrawLine(extensionPen, shape.Left, topY, shape.Left, shape.Top);
                args.Graphics.DrawLine(extensionPen, shape.Right, topY, shape.Right, shape.Top);

                int rightX = Math.Min(Width - 5, shape.Right + 8);
                args.Graphics.DrawLine(dimensionPen, rightX, shape.Top, rightX, shape.Bottom);
                args.Graphics.DrawLine(extensionPen, shape.Right, shape.Top, rightX, shape.Top);
                args.Graphics.DrawLine(extensionPen, shape.Right, shape.Bottom, rightX, shape.Bottom);
            }
        }
    }
}
