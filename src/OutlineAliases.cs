// Other names the code gives these types.
global using PlanarPoint = Core.Point2d;
global using Frame = Core.EdgeFrame;
global using DimensionConstraint = App.Outlines.DimensionGeometry;
global using ScanFailure = App.Outlines.SkipRecord;
global using ReportDetail = App.Outlines.StageTimings;
