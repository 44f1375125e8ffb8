/*
 * Names a report section; each instance gets its own new PageLayout rather than sharing one.
 */
namespace App.Outlines;

internal sealed class ReportSection
{
    public string Name { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public PageLayout Layout { get; set; } = new PageLayout();

    public OffsetBoundary Style { get; set; }
}
