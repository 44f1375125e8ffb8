using Autodesk.AutoCAD.DatabaseServices;

namespace App.Outlines;
using Messages = DimensionArranger.AutoCAD.Messages;

/// <summary>
/// The choices of the options dialog. OptionsForm reads and writes them through OptionsSource.
/// </summary>
internal interface OptionsSource
{
	WriteMode WriteMode { get; set; }

	bool IsFlipOnly { get; set; }

	FilterFlags Flags { get; set; }

	ExportKind Kind { get; set; }

	ValidationMode ValidationMode { get; set; }
}

/// <summary>
/// The settings of a drawing, kept as one Xrecord in its named objects dictionary. Spacings are
/// multiples of the block scale.
/// </summary>
internal sealed class ArrangementSettings : OptionsSource
{
	/// <summary>
	/// The record holds five Int32 values: write mode, all-sides flag (0 or 1), sides, export kind
	/// and validation mode.
	/// </summary>
	private const string RecordKey = "DIMARRANGE_SETTINGS";

	public WriteMode WriteMode { get; set; } = WriteMode.Overwrite;

	/// <summary>
	/// Set when all four sides are chosen.
	/// </summary>
	public bool IsFlipOnly { get; set; } = true;

	public FilterFlags Flags { get; set; } = FilterFlags.All;

	public ExportKind Kind { get; set; } = ExportKind.Standard;

	public ValidationMode ValidationMode { get; set; } = ValidationMode.Skip;

	public ScanMode Orientation { get; } = ScanMode.Unspecified;

	public SyncMode TextHeightMode { get; } = SyncMode.Manual;

	public double Spacing { get; } = 6.0;

	public double PointSpacing { get; } = 4.0;

	public double Tolerance { get; } = Tolerances.Epsilon;

	public int PointLimit { get; } = 72;

	public int GroupLimit { get; } = 32;

	public int PrecisionDigits { get; }

	public double TextHeight { get; } = 1.0;

	public double ExtensionOffset { get; } = 1.0;

	public double TextGap { get; } = 1.0;

	public double TextScale { get; } = 1.0;

	/// <summary>
	/// A missing or short record gives the defaults. Unknown stored values fall back as in the
	/// options dialog: Overwrite, Standard and Skip.
	/// </summary>
	public static ArrangementSettings Load(Database database, Transaction transaction)
	{
		ArrangementSettings settings = new ArrangementSettings();
		DBDictionary dictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);

		if (!dictionary.Contains(RecordKey))
		{
			return settings;
		}

		TypedValue[] values = ((Xrecord)transaction.GetObject(dictionary.GetAt(RecordKey), OpenMode.ForRead)).Data?.AsArray() ?? new TypedValue[0];

		if (values.Length < 5)
		{
			return settings;
		}

		int kind = Convert.ToInt32(values[3].Value);
		settings.WriteMode = Convert.ToInt32(values[0].Value) == (int)WriteMode.Append ? WriteMode.Append : WriteMode.Overwrite;
		settings.IsFlipOnly = Convert.ToInt32(values[1].Value) != 0;
		settings.Flags = (FilterFlags)Convert.ToInt32(values[2].Value) & FilterFlags.All;
		settings.Kind = Enum.IsDefined(typeof(ExportKind), kind) ? (ExportKind)kind : ExportKind.Standard;
		settings.ValidationMode = Convert.ToInt32(values[4].Value) == (int)ValidationMode.Strict ? ValidationMode.Strict : ValidationMode.Skip;
		return settings;
	}

	/// <summary>
	/// SetAt replaces a record already stored under the key.
	/// </summary>
	public void Save(Database database, Transaction transaction)
	{
		DBDictionary dictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
		Xrecord record = new Xrecord
		{
			Data = new ResultBuffer(
				new TypedValue((short)DxfCode.Int32, (int)WriteMode),
				new TypedValue((short)DxfCode.Int32, IsFlipOnly ? 1 : 0),
				new TypedValue((short)DxfCode.Int32, (int)Flags),
				new TypedValue((short)DxfCode.Int32, (int)Kind),
				new TypedValue((short)DxfCode.Int32, (int)ValidationMode))
		};

		dictionary.SetAt(RecordKey, record);
		transaction.AddNewlyCreatedDBObject(record, true);
	}

	/// <summary>
	/// A length that is not finite or not above Epsilon gives DefaultRate.
	/// </summary>
	public double ResolveBlockScale(double minimumSpanLength)
	{
		return ArgumentChecks.IsFinite(minimumSpanLength) && minimumSpanLength > Tolerances.Epsilon ? minimumSpanLength : Tolerances.DefaultRate;
	}

	public double GetSpacingValue(double blockScale)
	{
		return Spacing * blockScale;
	}

	public double GetPointSpacingValue(double blockScale)
	{
		return PointSpacing * blockScale;
	}

	public ArrangedDimensionCalculator CreateCalculator(double baseSpacing, double pointSpacing)
	{
		return new ArrangedDimensionCalculator
		{
			Strategy = Kind,
			BaseSpacing = baseSpacing,
			PointSpacing = pointSpacing,
			Tolerance = Tolerance,
			Ordering = WriteMode,
			Sync = Orientation
		};
	}

	/// <summary>
	/// The arrangement modes read as the prompt keywords: Unset is Both, Compact Inside, Verbose
	/// SetFlipOnly, anything else Outside.
	/// </summary>
	public static string ToText(ExportKind value)
	{
		return value switch
		{
			ExportKind.Unset => Messages.Both,
			ExportKind.Compact => Messages.Inside,
			ExportKind.Verbose => Messages.SetFlipOnly,
			_ => Messages.Outside,
		};
	}

	public static string ToText(Enum value)
	{
		return value.ToString();
	}

	public static string FormatValue(Enum value)
	{
		return value.ToString();
	}
}
