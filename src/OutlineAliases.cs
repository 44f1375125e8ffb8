// Second names: one type serves both the 001 and the 002 name.
global using PlanarPoint = Core.Point2d;
global using Frame = Core.EdgeFrame;
global using DimensionConstraint = App.Outlines.DimensionGeometry;
global using ScanFailure = App.Outlines.SkipRecord;
global using ReportDetail = App.Outlines.StageTimings;
