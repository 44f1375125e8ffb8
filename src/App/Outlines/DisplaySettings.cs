/*
 * Mutable settings bag with no logic of its own: every text property starts empty rather than
 * null, and the numbers and other flags start at zero or false.
 */
namespace App.Outlines;

internal sealed class DisplaySettings
{
    public string Title { get; set; } = string.Empty;

    public string Subtitle { get; set; } = string.Empty;

    public string Footer { get; set; } = string.Empty;

    public double Width { get; set; }

    public double Height { get; set; }

    public double Top { get; set; }

    public double Left { get; set; }

    public double Margin { get; set; }

    public double Padding { get; set; }

    public bool IsVisible { get; set; }

    public bool IsLocked { get; set; }

    /// <summary>
    /// This is the only property with a non-default starting value, so a new instance is enabled
    /// while hidden, unlocked and editable.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public int Columns { get; set; }

    public double Scale { get; set; }

    public double Opacity { get; set; }

    public double Spacing { get; set; }

    public double Offset { get; set; }

    public int Copies { get; set; }

    public int Rows { get; set; }

    public string Caption { get; set; } = string.Empty;

    public bool IsReadOnly { get; set; }

    public string Description { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;
}
