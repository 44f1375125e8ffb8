/*
 * Constant texts of the plug-in, grouped by use: product files, command names and prompt pieces,
 * result messages, export dialog values, about and licence texts, usage report variable names, the
 * pieces of the JSON export, and progress and guide texts. Many entries are fragments meant to be
 * joined with counts, names or each other, so their leading new lines, spaces and punctuation are
 * part of the value. Being const, each value is copied into the code that uses it when that code
 * is compiled.
 */
namespace DimensionArranger.AutoCAD;

/// <summary>
/// Readable texts of the plug-in. Texts written to the command line start with a new line.
/// </summary>
internal static class Messages
{
	// Product, links and files shipped beside the plug-in.
	public const string ProductName = "ELNEVEL DimTools";
	/// <summary>
	/// The address to open and the shorter text to show are kept apart, and the support pair splits
	/// its mailto target from its displayed text the same way.
	/// </summary>
	public const string WebsiteUrl = "https://www.vendor.example/";
	public const string WebsiteText = "www.vendor.example";
	public const string SupportMailto = "mailto:support@vendor.example";
	public const string SupportLinkText = "Support@vendor.example";
	public const string SupportText = "support@vendor.example";
	/// <summary>
	/// These are bare file names with no folder part.
	/// </summary>
	public const string HelpFileName = "ElneVelDimToolsHelp.html";
	public const string LogoFileName = "ElneVelLogo.jpeg";
	public const string PrivacyPolicyFileName = "PrivacyPolicy.html";
	public const string ThirdPartyNoticesFileName = "ThirdPartyNotices.txt";
	public const string UsageMonitorUrl = "https://usage.vendor.example/";
	/// <summary>
	/// These two hold names to look up, not values.
	/// </summary>
	public const string UsageApiKeyVariable = "DIMARRANGE_USAGE_MONITOR_API_KEY";
	public const string UsageMonitorUrlVariable = "DIMARRANGE_USAGE_MONITOR_URL";

	// Commands and prompts. A keyword prompt reads "message [A/B] <default>: ".
	public const string ArrangeCommandName = "DIMARRANGE";
	public const string PartDimensionCommandName = "PARTDIMENSION";
	/// <summary>
	/// The select prompts end in a colon and a space, so typed input follows on the same row.
	/// </summary>
	public const string SelectDimensionsToArrange = "\nSelect dimensions to arrange: ";
	public const string SelectDimensionsToExport = "\nSelect dimensions to export: ";
	public const string SelectLinearDimensionToPart = "\nSelect objects to dimension: ";
	/// <summary>
	/// These prompt stems carry no brackets or colon; the pieces below are added to them.
	/// </summary>
	public const string ArrangementStartPrompt = "\nArrange dimensions";
	public const string PartMethodPrompt = "\nDimension method";
	public const string PartSidePrompt = "\nDimension side";
	public const string PartStartPrompt = "\nCreate dimensions";
	public const string ContinueKeyword = "Continue";
	public const string SettingsKeyword = "Settings";
	public const string PartMethodFirstKeyword = "Chain";
	public const string PartMethodSecondKeyword = "Fan";
	public const string PartSideFirstKeyword = "First";
	public const string PartSideSecondKeyword = "Second";
	public const string PartSideBothKeyword = "Both";
	public const string ChainPrefix = "C";
	public const string FirstSidePrefix = "F";
	public const string SecondSidePrefix = "S";
	public const string GeneratedNamePrefix = "Part";
	public const string GeneratedNameInfix = "-";
	/// <summary>
	/// With Continue as the default, joining ArrangementStartPrompt, BracketSp, Continue, SlashSp,
	/// Settings, RBracketSpDef, Continue and RightBracketPeriod reads as a new line, then Arrange
	/// dimensions [Continue/Settings] &lt;Continue&gt;: .
	/// </summary>
	public const string BracketSp = " [";
	public const string SlashSp = "/";
	public const string RBracketSpDef = "] <";
	public const string RightBracketPeriod = ">: ";
	/// <summary>
	/// RBracketColon holds a space and an opening angle bracket, not a bracket and colon, so use it
	/// by its value.
	/// </summary>
	public const string RBracketColon = " <";
	public const string Space = " ";
	public const string ColonSeparator = ": ";

	// Results.
	public const string ArrangementCancelled = "\nArrangement cancelled.";
	public const string ArrangementCalculationCancelled = "\nCalculation cancelled.";
	public const string ArrangingProgressMessage = "Arranging dimensions...";
	public const string CheckingSelection = "Checking selection...";
	public const string NoCompatibleDimensions = "\nNo compatible dimensions selected.";
	/// <summary>
	/// Texts ending in a colon and space take the error text straight after them.
	/// PartCalculationFailed holds the same text as a separate constant, so one can change without
	/// the other.
	/// </summary>
	public const string CalculationFailed = "\nCalculation failed: ";
	public const string CompletedPrefix = "\n";
	/// <summary>
	/// These labels bring their own colon or comma and a trailing space, so a count goes straight
	/// after each, and MessageSuffix closes the sentence.
	/// </summary>
	public const string ChangedLabel = ": changed ";
	public const string SkippedLabel = ", skipped ";
	public const string AttentionLabel = ", needing attention ";
	public const string CreatedLabel = ": created ";
	public const string PartChangedLabel = ", changed ";
	public const string MessageSuffix = ".";
	public const string PartDimensionCancelled = "\nPart dimensioning cancelled.";
	public const string PartDimensionInterrupted = "\nPart dimensioning interrupted.";
	/// <summary>
	/// This pair wraps a count, as in : could not arrange the 3 created dimensions.
	/// </summary>
	public const string PartDimensionFailed = ": could not arrange the ";
	public const string PartDimensionFailedSuffix = " created dimensions.";
	public const string PartArrangementCancelled = "\nArrangement of the created dimensions cancelled.";
	public const string PartArrangingMessage = "Arranging created dimensions...";
	public const string PartCalculationFailed = "\nCalculation failed: ";
	public const string NoPartDimensions = "\nNothing to dimension: X lines ";
	public const string NoPartDimensionsInfix = ", Y lines ";
	/// <summary>
	/// These are names of AutoCAD dimension system variables to read: DIMSCALE is the overall scale
	/// and DIMLFAC the linear measurement factor.
	/// </summary>
	public const string PartScaleVariable = "DIMSCALE";
	public const string PartUnitsVariable = "DIMLFAC";

	// Export.
	public const string ExportCancelled = "\nExport cancelled.";
	public const string ExportDialogTitle = "Export dimensions";
	/// <summary>
	/// The filter follows the Windows file dialog form: a description, a bar, then the pattern.
	/// </summary>
	public const string ExportDialogFilter = "JSON files (*.json)|*.json";
	public const string ExportFailed = "\nExport failed: ";
	public const string ExportComplete = "\nExported to ";
	/// <summary>
	/// The T and Z in quotes are written literally and the pattern does no conversion, so the time
	/// passed in must already be UTC. HH is the 24-hour hour, so two in the afternoon shows as 14.
	/// </summary>
	public const string ExportTimestampFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
	public const string ExportExtension = ".json";

	// Help, about and licence.
	public const string HelpNotFound = "\nHelp file not found: ";
	public const string HelpResourceName = "the help file";
	/// <summary>
	/// Built by const concatenation, so both follow any change to ProductName.
	/// </summary>
	public const string AboutHeader = "\nAbout " + ProductName;
	public const string AboutTitle = "About " + ProductName;
	public const string CouldNotOpen = "\nCould not open ";
	public const string CouldNotOpenWebsiteAt = "the website";
	public const string CouldNotOpenEmailClientFor = "the e-mail client";
	public const string CouldNotOpenPrivacyPolicyAt = "the privacy policy";
	public const string CouldNotOpenThirdPartyNoticesAt = "the third-party notices";
	/// <summary>
	/// FontName and FontFamily hold the same face as separate constants.
	/// </summary>
	public const string FontName = "Segoe UI";
	public const string LicensedTo = "Licensed to the registered user.";
	public const string PrivacyPolicy = "Privacy policy";
	public const string ThirdPartyNotices = "Third-party notices";
	public const string Ok = "OK";
	public const string ShortDateFormat = "yyyy-MM-dd";
	public const string PrefixProduct = "\n";
	/// <summary>
	/// The licence pieces carry their own spacing: the middles open with a colon and end before a
	/// date, and LicenseContactInfix ends with a space before a contact text.
	/// </summary>
	public const string LicenseExpiredMiddle = ": the license expired on ";
	public const string LicenseExpiringPrefix = "\nWarning: ";
	public const string LicenseExpiringMiddle = ": the license expires on ";
	public const string LicenseContactInfix = ". Contact ";
	public const string LicenseRenewalSuffix = " to renew it.";

	// Usage report.
	public const string UsageProductKeyVariable = "PRODUCTKEY";
	public const string UsageSerialVariable = "_PKSER";
	public const string UsageLoginVariable = "LOGINNAME";
	public const string UsageDefaultVersion = "1.0.0";
	public const string UsageDefaultMarket = "AutoCAD";
	public const string AutoCadSpace = "AutoCAD ";

	// JSON export text.
	public const string OpenBrace = "{";
	public const string CloseBrace = "}";
	/// <summary>
	/// The comma forms close a value that has a sibling after it, since JSON allows no trailing
	/// comma.
	/// </summary>
	public const string CloseBraceComma = "},";
	public const string OpenBracket = "[";
	public const string CloseBracket = "]";
	public const string CloseBracketComma = "],";
	public const string Comma = ",";
	/// <summary>
	/// A point is written as a two-element array, so (1.5, 2) becomes [1.5, 2].
	/// </summary>
	public const string PointOpen = "[";
	public const string PointSeparator = ", ";
	public const string PointClose = "]";
	public const string True = "true";
	public const string False = "false";
	/// <summary>
	/// R is the round-trip numeric format, so parsing the written text gives back the same double.
	/// </summary>
	public const string NumberFormat = "R";
	public const string EscapedQuote = "\\\"";
	public const string EscapedCarriageReturn = "\\r";
	public const string EscapedNewLine = "\\n";
	public const string EscapedTab = "\\t";
	public const string EscapedBackslash = "\\\\";
	public const string UnicodeEscapePrefix = "\\u";
	public const string HexFormat = "x4";
	/// <summary>
	/// Bare key names carry no quotes, while the constants ending in Open already include quotes, a
	/// colon and an opening brace or bracket, so the two kinds cannot be written the same way.
	/// </summary>
	public const string JsonDrawing = "drawing";
	public const string JsonCreated = "createdUtc";
	public const string JsonVersion = "formatVersion";
	public const string JsonSettingsOpen = "\"settings\": {";
	public const string JsonDimensionsOpen = "\"dimensions\": [";
	public const string JsonGroupsOpen = "\"pointGroups\": [";
	public const string JsonFailuresOpen = "\"failures\": [";
	public const string JsonSummaryOpen = "\"summary\": {";
	public const string JsonGeometryOpen = "\"geometry\": {";
	public const string JsonStartOpen = "\"start\": ";
	public const string JsonEndOpen = "\"end\": ";
	public const string JsonHandle = "handle";
	public const string JsonObjectId = "objectId";
	public const string JsonOffset = "offset";
	public const string JsonLength = "length";
	public const string JsonPolicy = "policy";
	public const string JsonMode = "mode";
	public const string JsonExtension = "extension";
	public const string JsonReason = "reason";
	public const string JsonDetail = "detail";
	public const string JsonSettingStrategy = "strategy";
	public const string JsonSettingPolicy = "policy";
	public const string JsonSettingKind = "kind";
	public const string JsonSettingBaseSpacing = "baseSpacing";
	public const string JsonSettingPointSpacing = "pointSpacing";
	public const string JsonSettingTolerance = "tolerance";
	public const string JsonSettingBlockScale = "blockScale";
	public const string JsonSettingMinimumGap = "minimumGap";
	public const string JsonSettingMaximumGap = "maximumGap";
	public const string JsonSettingStepCount = "stepCount";
	public const string JsonSettingIterationLimit = "iterationLimit";
	public const string JsonSettingTextClearance = "textClearance";
	public const string JsonSettingArrowClearance = "arrowClearance";
	public const string JsonSettingWeight = "weight";
	public const string JsonSettingLayoutTolerance = "layoutTolerance";
	public const string JsonSettingPointLimit = "pointLimit";
	public const string JsonSettingGroupLimit = "groupLimit";
	public const string JsonSettingOrdering = "ordering";
	public const string JsonSettingTimeLimit = "timeLimit";
	public const string JsonSettingTextHeightMode = "textHeightMode";
	public const string JsonSettingSync = "sync";

	// Progress window (ProgressForm) and guide records (SnapManager).
	public const string FontFamily = "Segoe UI";
	public const string ElapsedTimeEllipsis = "Elapsed: ...";
	public const string ElapsedPrefix = "Elapsed: ";
	/// <summary>
	/// CadConstants.ProgressElapsedFormat joins ElapsedPrefix, this pattern and ElapsedSuffix into
	/// one format string; the pattern 0 shows whole seconds.
	/// </summary>
	public const string ElapsedSecondsFormat = "0";
	public const string ElapsedSuffix = " s";
	public const string Cancel = "Cancel";
	public const string Cancelling = "Cancelling...";
	public const string UnsupportedOrUnreadableGuideDifferenceCategory = "Unsupported or unreadable object";
	public const string BlockNestingDepthGuideDifferenceCategory = "Block nesting too deep";
	public const string UnresolvedOrUnreadableBlockDifferenceCategory = "Unresolved or unreadable block";
	public const string LinetypeNotProvenGuideDifferenceCategory = "Linetype not proven";
	/// <summary>
	/// Continuous is the solid linetype every AutoCAD drawing holds.
	/// </summary>
	public const string FallbackLinetypeName = "Continuous";
	/// <summary>
	/// Layer 0 exists in every AutoCAD drawing; CadConstants.ZeroLayerName returns this text.
	/// </summary>
	public const string SameSnapLayerName = "0";

	// Texts of methods no command calls.
	public const string ArrangementModePromptPrefix = "\nArrangement mode <";
	public const string Both = "Both";
	public const string Outside = "Outside";
	public const string Inside = "Inside";
	public const string SetFlipOnly = "FlipOnly";
	public const string FlipOnlyLabel = "Flip only";
	public const string FlipOnlySummary = "flip only";
	public const string AppendKeyword = "Append";
	public const string FlipOutsideLinesPrompt = "\nFlip outside lines";
	public const string FlipInsideLinesPrompt = "\nFlip inside lines";
	public const string FlipPointsPrompt = "\nFlip points";
	public const string FlipArrowsPrompt = "\nFlip arrows";
	public const string NoFlipSelected = "\nNo flip selected.";
	public const string No = "No";
	public const string Yes = "Yes";
	public const string AutomaticPrecision = "automatic";
	/// <summary>
	/// Placeholders run from 0 to 13, so string.Format needs at least fourteen arguments or it
	/// throws a FormatException.
	/// </summary>
	public const string SettingsSummaryFormat = "\nOrientation {0}, mode {1}, text height {2}, extension offset {3}, spacing {4}, point spacing {5}, text gap {6}, sides {7}, text height mode {8}, text scale {9}, precision {10}, tolerance {11}, point limit {12}, group limit {13}.";
	public const string MillisecondsFormat = "0";
	public const string MillisecondsSuffix = " ms";
	/// <summary>
	/// Each label starts with a new line or a comma and ends in a space, so a value follows it
	/// directly.
	/// </summary>
	public const string InitialDelayLabel = "\nInitial delay ";
	public const string MaxDelayLabel = ", maximum delay ";
	public const string BackoffStepLabel = ", backoff step ";
	public const string MaxRetriesLabel = ", maximum retries ";
	public const string JitterLabel = ", jitter ";
	public const string DeadlineLabel = ", deadline ";
	public const string CooldownLabel = ", cooldown ";
	public const string CollectionTimeLabel = "\nCollection ";
	public const string GroupingTimeLabel = ", grouping ";
	public const string PlanningTimeLabel = ", planning ";
	public const string SolvingTimeLabel = ", solving ";
	public const string ApplyingTimeLabel = ", applying ";
	public const string WritingTimeLabel = ", writing ";
	public const string TotalTimeLabel = ", total ";
}
