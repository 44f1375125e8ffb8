/*
 * Shows a fixed-size settings dialog that copies a DimensionSettings into toggle-style controls
 * and writes the user's choices back through SaveTo. The dialog itself never writes to the
 * settings object; SaveTo does that only when the caller calls it. The constructor builds nested
 * layout panels, fills the controls through LoadFrom, and only then hooks the four side check
 * boxes, so loading fires no warning updates. One explicit UpdateWarning call then sets the
 * initial text. After that, each side change re-runs the check, and FormClosing runs it once more
 * to stop an OK close when no side is chosen.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Localization;

namespace Core
{
	internal sealed class SettingsForm : Form
	{
		public SettingsForm(DimensionSettings settings)
		{
			base.Text = StringTable.GetString0();
			base.ShowIcon = false;
			base.ShowInTaskbar = false;
			base.StartPosition = FormStartPosition.CenterScreen;
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Font = new Font(StringTable.GetString1(), 9f);
			// Minimum and maximum equal the outer size that holds this client size, so the dialog
			// cannot be resized and the absolute row and column sizes below always fit.
			base.ClientSize = new Size(520, 398);
			base.MinimumSize = base.Size;
			base.MaximumSize = base.Size;
			// The root grid stacks the header, the fields and the buttons; the middle row takes
			// all leftover height, and the other two size to their content.
			TableLayoutPanel rootPanel = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				ColumnCount = 1,
				RowCount = 3,
				Padding = new Padding(16, 14, 16, 14)
			};
			rootPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			rootPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
			rootPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			Label headerLabel = new Label
			{
				AutoSize = true,
				Dock = DockStyle.Fill,
				ForeColor = Color.FromArgb(32, 38, 46),
				Text = StringTable.GetString2(),
				Margin = new Padding(0, 0, 0, 10)
			};
			// Five fixed rows total 266 pixels. Row 1 is 126 high to hold the 120-pixel sides grid
			// plus its 4-pixel bottom margin. Row 2 is the thin strip for the warning text.
			TableLayoutPanel fieldsPanel = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				ColumnCount = 2,
				RowCount = 5,
				Margin = new Padding(0)
			};
			fieldsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104f));
			fieldsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			fieldsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
			fieldsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 126f));
			fieldsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
			fieldsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
			fieldsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
			// Each caption gets a hand-picked fixed width, because these radios turn AutoSize off
			// to look like push buttons.
			this.lowPriorityButton = SettingsForm.CreateToggleRadio(StringTable.GetString3(), 86);
			this.highPriorityButton = SettingsForm.CreateToggleRadio(StringTable.GetString4(), 100);
			this.redButton = SettingsForm.CreateToggleRadio(StringTable.GetString5(), 70);
			this.greenButton = SettingsForm.CreateToggleRadio(StringTable.GetString6(), 92);
			this.blueButton = SettingsForm.CreateToggleRadio(StringTable.GetString7(), 70);
			this.blackButton = SettingsForm.CreateToggleRadio(StringTable.GetString8(), 116);
			this.idleButton = SettingsForm.CreateToggleRadio(StringTable.GetString9(), 112);
			this.busyButton = SettingsForm.CreateToggleRadio(StringTable.GetString10(), 112);
			this.topCheckBox = SettingsForm.CreateToggleCheckBox(StringTable.GetString11());
			this.bottomCheckBox = SettingsForm.CreateToggleCheckBox(StringTable.GetString12());
			this.leftCheckBox = SettingsForm.CreateToggleCheckBox(StringTable.GetString13());
			this.rightCheckBox = SettingsForm.CreateToggleCheckBox(StringTable.GetString14());
			// Radio buttons are mutually exclusive only within their parent container, so
			// priority, colour and status each get their own flow panel to form three separate
			// groups.
			FlowLayoutPanel priorityPanel = SettingsForm.CreateFlowPanel();
			priorityPanel.Controls.Add(this.lowPriorityButton);
			priorityPanel.Controls.Add(this.highPriorityButton);
			// The 3x3 grid puts the top, bottom, left and right toggles around a central diagram.
			// Its columns total 82+148+82 = 312 pixels, which fits the field column of 520 - 32
			// padding - 104 caption = 384 pixels.
			this.sidesPanel = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				ColumnCount = 3,
				RowCount = 3,
				Margin = new Padding(0, 0, 0, 4)
			};
			this.sidesPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82f));
			this.sidesPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 148f));
			this.sidesPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82f));
			this.sidesPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
			this.sidesPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
			this.sidesPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
			SettingsForm.AddCentered(this.sidesPanel, this.topCheckBox, 1, 0);
			SettingsForm.AddCentered(this.sidesPanel, this.leftCheckBox, 0, 1);
			this.sidesPanel.Controls.Add(new SettingsForm.DiagramPanel(), 1, 1);
			SettingsForm.AddCentered(this.sidesPanel, this.rightCheckBox, 2, 1);
			SettingsForm.AddCentered(this.sidesPanel, this.bottomCheckBox, 1, 2);
			FlowLayoutPanel colorPanel = SettingsForm.CreateFlowPanel();
			colorPanel.Controls.Add(this.redButton);
			colorPanel.Controls.Add(this.greenButton);
			colorPanel.Controls.Add(this.blueButton);
			colorPanel.Controls.Add(this.blackButton);
			FlowLayoutPanel statusPanel = SettingsForm.CreateFlowPanel();
			statusPanel.Controls.Add(this.idleButton);
			statusPanel.Controls.Add(this.busyButton);
			this.warningLabel = new Label
			{
				Dock = DockStyle.Fill,
				ForeColor = Color.FromArgb(166, 74, 19),
				TextAlign = ContentAlignment.MiddleLeft,
				Text = string.Empty,
				Margin = new Padding(0)
			};
			SettingsForm.AddRow(fieldsPanel, 0, StringTable.GetString15(), priorityPanel);
			SettingsForm.AddRow(fieldsPanel, 1, StringTable.GetString16(), this.sidesPanel);
			// An empty label fills the caption cell, so the warning sits alone under the sides
			// grid in the value column.
			fieldsPanel.Controls.Add(new Label(), 0, 2);
			fieldsPanel.Controls.Add(this.warningLabel, 1, 2);
			SettingsForm.AddRow(fieldsPanel, 3, StringTable.GetString17(), colorPanel);
			SettingsForm.AddRow(fieldsPanel, 4, StringTable.GetString18(), statusPanel);
			// Right-to-left flow puts the first added button, OK, at the far right, with Cancel to
			// its left.
			FlowLayoutPanel buttonPanel = new FlowLayoutPanel
			{
				Dock = DockStyle.Fill,
				FlowDirection = FlowDirection.RightToLeft,
				AutoSize = true,
				Margin = new Padding(0, 12, 0, 0)
			};
			Button okButton = new Button
			{
				DialogResult = DialogResult.OK,
				Text = StringTable.GetString19(),
				MinimumSize = new Size(88, 30),
				UseVisualStyleBackColor = true,
				Margin = new Padding(8, 0, 0, 0)
			};
			Button cancelButton = new Button
			{
				DialogResult = DialogResult.Cancel,
				Text = StringTable.GetString20(),
				MinimumSize = new Size(88, 30),
				UseVisualStyleBackColor = true,
				Margin = new Padding(0)
			};
			buttonPanel.Controls.Add(okButton);
			buttonPanel.Controls.Add(cancelButton);
			// Enter triggers OK and Esc triggers Cancel. Each button's DialogResult sets the
			// form's result, which the FormClosing handler checks.
			base.AcceptButton = okButton;
			base.CancelButton = cancelButton;
			rootPanel.Controls.Add(headerLabel, 0, 0);
			rootPanel.Controls.Add(fieldsPanel, 0, 1);
			rootPanel.Controls.Add(buttonPanel, 0, 2);
			base.Controls.Add(rootPanel);
			// Loading runs before the CheckedChanged handlers are attached, so setting the four
			// check boxes here does not call UpdateWarning four times.
			this.LoadFrom(settings);
			this.topCheckBox.CheckedChanged += this.TopCheckBox_CheckedChanged;
			this.bottomCheckBox.CheckedChanged += this.BottomCheckBox_CheckedChanged;
			this.leftCheckBox.CheckedChanged += this.LeftCheckBox_CheckedChanged;
			this.rightCheckBox.CheckedChanged += this.RightCheckBox_CheckedChanged;
			base.FormClosing += this.SettingsForm_FormClosing;
			this.UpdateWarning();
		}

		public void SaveTo(DimensionSettings settings)
		{
			settings.Priority = this.SelectedPriority;
			// AllPermissions is true only when the combined side flags equal Permissions.All. The
			// flags are stored as well, so LoadFrom can restore either form.
			settings.AllPermissions = this.SelectedPermissions == Permissions.All;
			settings.Permissions = this.SelectedPermissions;
			settings.Color = this.SelectedColor;
			settings.Status = this.busyButton.Checked ? Status.Busy : Status.Idle;
		}

		/// <summary>
		/// High only when its radio is checked; any other state, including neither being checked,
		/// reads as Low.
		/// </summary>
		private Priority SelectedPriority
		{
			get
			{
				if (!this.highPriorityButton.Checked)
				{
					return Priority.Low;
				}
				return Priority.High;
			}
		}

		/// <summary>
		/// Each side toggle adds one flag: top is Read, bottom is Write, left is Execute and right
		/// is Delete. For example, top plus right gives Read | Delete, and nothing checked gives
		/// None.
		/// </summary>
		private Permissions SelectedPermissions
		{
			get
			{
				Permissions permissions = Permissions.None;
				if (this.topCheckBox.Checked)
				{
					permissions |= Permissions.Read;
				}
				if (this.bottomCheckBox.Checked)
				{
					permissions |= Permissions.Write;
				}
				if (this.leftCheckBox.Checked)
				{
					permissions |= Permissions.Execute;
				}
				if (this.rightCheckBox.Checked)
				{
					permissions |= Permissions.Delete;
				}
				return permissions;
			}
		}

		/// <summary>
		/// Green is the fallback when red, blue and black are all unchecked, which matches the
		/// default LoadFrom picks for an unknown colour.
		/// </summary>
		private Color2 SelectedColor
		{
			get
			{
				if (this.redButton.Checked)
				{
					return Color2.Red;
				}
				if (this.blueButton.Checked)
				{
					return Color2.Blue;
				}
				if (!this.blackButton.Checked)
				{
					return Color2.Green;
				}
				return Color2.Black;
			}
		}

		/// <summary>
		/// No wrapping and zero spacing keep each toggle group on one line inside its fixed-height
		/// row.
		/// </summary>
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
		/// Button appearance makes the radio look like a push button that stays pressed while
		/// selected.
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
		/// With no anchor sides set, a table cell centres the control instead of stretching it.
		/// </summary>
		private static void AddCentered(TableLayoutPanel panel, Control control, int column, int row)
		{
			control.Anchor = AnchorStyles.None;
			panel.Controls.Add(control, column, row);
		}

		/// <summary>
		/// Puts the caption label in column 0 and the control in column 1 of the given row.
		/// </summary>
		private static void AddRow(TableLayoutPanel panel, int row, string caption, Control control)
		{
			Label label = new Label
			{
				Dock = DockStyle.Fill,
				Text = caption,
				TextAlign = ContentAlignment.MiddleLeft,
				ForeColor = Color.FromArgb(70, 78, 88),
				Margin = new Padding(0, 0, 12, 6)
			};
			panel.Controls.Add(label, 0, row);
			panel.Controls.Add(control, 1, row);
		}

		private void LoadFrom(DimensionSettings settings)
		{
			// Any priority other than High selects Low, so exactly one priority radio starts
			// checked.
			this.lowPriorityButton.Checked = !(settings.Priority == Priority.High);
			this.highPriorityButton.Checked = (settings.Priority == Priority.High);
			// AllPermissions overrides the stored flags. The side toggles are then set from
			// Permissions.All.
			Permissions permissions = settings.AllPermissions ? Permissions.All : settings.Permissions;
			this.topCheckBox.Checked = permissions.HasFlag(Permissions.Read);
			this.bottomCheckBox.Checked = permissions.HasFlag(Permissions.Write);
			this.leftCheckBox.Checked = permissions.HasFlag(Permissions.Execute);
			this.rightCheckBox.Checked = permissions.HasFlag(Permissions.Delete);
			this.redButton.Checked = (settings.Color == Color2.Red);
			this.greenButton.Checked = (settings.Color == Color2.Green);
			this.blueButton.Checked = (settings.Color == Color2.Blue);
			this.blackButton.Checked = (settings.Color == Color2.Black);
			// If settings.Color matches none of the four buttons, green is checked so the colour
			// group never starts empty.
			if (!this.redButton.Checked && !this.greenButton.Checked && !this.blueButton.Checked && !this.blackButton.Checked)
			{
				this.greenButton.Checked = true;
			}
			// As with priority, any status other than Busy shows as Idle.
			this.idleButton.Checked = !(settings.Status == Status.Busy);
			this.busyButton.Checked = (settings.Status == Status.Busy);
		}

		/// <summary>
		/// Sets the warning text and returns whether the current side selection may be saved. Every
		/// side checked shows a notice but still returns true. No side checked shows a different
		/// notice and returns false. Any mix clears the text and returns true.
		/// </summary>
		private bool UpdateWarning()
		{
			if (this.SelectedPermissions == Permissions.All)
			{
				this.warningLabel.Text = StringTable.GetString21();
				return true;
			}
			if (this.SelectedPermissions == Permissions.None)
			{
				this.warningLabel.Text = StringTable.GetString22();
				return false;
			}
			this.warningLabel.Text = string.Empty;
			return true;
		}

		/// <summary>
		/// Only an OK close is checked. Cancel, Esc or the title-bar close skip validation, so the
		/// user can always leave without choosing a side.
		/// </summary>
		private void SettingsForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (base.DialogResult != DialogResult.OK)
			{
				return;
			}
			if (!this.UpdateWarning())
			{
				// Cancelling the close keeps the dialog open with the warning showing, until the
				// user picks at least one side.
				e.Cancel = true;
			}
		}

		private void TopCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			this.UpdateWarning();
		}

		private void BottomCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			this.UpdateWarning();
		}

		private void LeftCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			this.UpdateWarning();
		}

		private void RightCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			this.UpdateWarning();
		}

		private readonly RadioButton lowPriorityButton;

		private readonly RadioButton highPriorityButton;

		private readonly CheckBox topCheckBox;

		private readonly CheckBox bottomCheckBox;

		private readonly CheckBox leftCheckBox;

		private readonly CheckBox rightCheckBox;

		private readonly RadioButton redButton;

		private readonly RadioButton greenButton;

		private readonly RadioButton blueButton;

		private readonly RadioButton blackButton;

		private readonly RadioButton idleButton;

		private readonly RadioButton busyButton;

		/// <summary>
		/// This field is used only while the constructor builds the sides grid.
		/// </summary>
		private readonly TableLayoutPanel sidesPanel;

		private readonly Label warningLabel;

		/// <summary>
		/// Draws a fixed sketch of a rectangle with dimension lines above it and to its right. It
		/// does not react to any of the settings.
		/// </summary>
		private sealed class DiagramPanel : Panel
		{
			public DiagramPanel()
			{
				Dock = DockStyle.Fill;
				Margin = new Padding(4, 2, 4, 2);
				BackColor = Color.White;
			}

			protected override void OnPaint(PaintEventArgs args)
			{
				base.OnPaint(args);
				args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				// The box is inset 22 pixels left and right and 14 pixels top and bottom, with a
				// minimum of 24x16. In the 148x52 centre cell, the 4/2 margins leave 140x48, so
				// the box is 96x20 at (22,14).
				Rectangle rectangle = new Rectangle(22, 14, Math.Max(24, base.Width - 44), Math.Max(16, base.Height - 28));
				// The nested using blocks release each brush and pen when painting ends.
				using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(250, 252, 253)))
				{
					using (Pen outlinePen = new Pen(Color.FromArgb(52, 64, 84), 1.4f))
					{
						using (Pen dimensionPen = new Pen(Color.FromArgb(8, 145, 178), 1.2f))
						{
							using (Pen extensionPen = new Pen(Color.FromArgb(148, 163, 184), 1f))
							{
								args.Graphics.FillRectangle(fillBrush, rectangle);
								args.Graphics.DrawRectangle(outlinePen, rectangle);
								// The top dimension line sits 8 pixels above the box but never
								// above y=4. For a box top of 14 this gives y=6. The two extension
								// lines join its ends down to the box corners.
								int topLineY = Math.Max(4, rectangle.Top - 8);
								args.Graphics.DrawLine(dimensionPen, rectangle.Left, topLineY, rectangle.Right, topLineY);
								args.Graphics.DrawLine(extensionPen, rectangle.Left, topLineY, rectangle.Left, rectangle.Top);
								args.Graphics.DrawLine(extensionPen, rectangle.Right, topLineY, rectangle.Right, rectangle.Top);
								// The right dimension line sits 8 pixels past the box but stays at
								// least 5 pixels inside the panel edge. For a 140-wide panel and a
								// right edge of 118, this gives min(135, 126) = 126.
								int rightLineX = Math.Min(base.Width - 5, rectangle.Right + 8);
								args.Graphics.DrawLine(dimensionPen, rightLineX, rectangle.Top, rightLineX, rectangle.Bottom);
								args.Graphics.DrawLine(extensionPen, rectangle.Right, rectangle.Top, rightLineX, rectangle.Top);
								args.Graphics.DrawLine(extensionPen, rectangle.Right, rectangle.Bottom, rightLineX, rectangle.Bottom);
							}
						}
					}
				}
			}
		}
	}
}
