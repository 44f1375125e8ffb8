// Stand-in for the AutoCAD .NET API: reading and writing the stand-in's plain-text drawing file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
	/*
	Plain-text drawing file. One record per line: KIND key=value key=value ...  Blank lines and lines
	starting with # are ignored. Numbers are invariant; a point is x,y,z (z may be left out); handles are
	hexadecimal; names and texts are %-escaped (%20 for a space). Angles are radians.

	DATABASE blocktable=H layertable=H linetypetable=H dimstyletable=H namedobjects=H   (table handles; optional)
	SYSVAR name=N type=double|int|short|bool|string value=V            drawing system variable
	LINETYPE handle=H name=N
	LAYER handle=H name=N linetype=N off=false frozen=false [current=true]
	DIMSTYLE handle=H name=N dimgap= dimasz= dimlfac= dimtxt= dimexe= dimexo= dimscale= dimtih= dimtoh= dimtad= dimdec= [current=true]
	XRECORD handle=H key=K data=CODE:TYPE:VALUE|...                    entry of the named objects dictionary
	BLOCK handle=H name=N origin=P   ...entities...   ENDBLOCK            *Model_Space is model space;
	                                                                     entities outside a BLOCK go to model space
	Entities (each also takes handle=H layer=N linetype=N; a missing handle gets a new one):
	LINE start=P end=P
	CIRCLE center=P radius=R
	ARC center=P radius=R start=A end=A                                  counter-clockwise from start to end
	LWPOLYLINE closed=B elevation=Z vertices=x,y,bulge;x,y,bulge;...
	POLYLINE2D closed=B      followed by   VERTEX2D handle=H position=P bulge=B   lines
	POLYLINE3D closed=B      followed by   VERTEX3D handle=H position=P           lines
	ALIGNEDDIM xline1=P xline2=P dimline=P style=N text=T [textpos=P] [dimgap= dimasz= dimlfac= dimtxt= dimexe= dimexo= dimtih= dimtoh= dimtad=]
	ROTDIM rotation=A and the same keys; rotation is the measuring direction
	INSERT block=N position=P rotation=A scale=x,y,z
	HATCH elevation=Z pattern=N gradient=B   followed by   LOOP type=T polyline=x,y,bulge;...   or   LOOP type=T edges=L:x1,y1,x2,y2;A:cx,cy,r,start,end,cw;...
	SOLID | TRACE | FACE p0=P p1=P p2=P p3=P
	TEXT position=P height=H rotation=A widthfactor=W text=T
	MTEXT location=P height=H rotation=A width=W text=T
	REGION | WIPEOUT | IMAGE outline=P;P;...
	*/
	public static class DrawingFile
	{
		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		/// <summary>
		/// AutoCAD reads drawings with Database.ReadDwgFile or DxfIn; this stub reads only the
		/// plain-text record format described above, not DWG or DXF files.
		/// </summary>
		public static Database Read(string path)
		{
			using (var reader = new StreamReader(path))
				return Read(reader);
		}

		/// <summary>
		/// AutoCAD saves a database with SaveAs or DxfOut; this stub writes only the plain-text
		/// record format, so the result cannot be opened as a DWG or DXF drawing.
		/// </summary>
		public static void Write(Database database, string path)
		{
			using (var writer = new StreamWriter(path))
				Write(database, writer);
		}

		public static Database Read(TextReader reader)
		{
			var records = new List<Record>();
			string line;
			int number = 0;
			while ((line = reader.ReadLine()) != null)
			{
				number++;
				line = line.Trim();
				if (line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
					records.Add(new Record(line, number));
			}
			return new Loader().Load(records);
		}

		public static void Write(Database db, TextWriter w)
		{
			w.WriteLine("# Drawing (plain-text format of the AutoCAD stand-in; see DrawingFile.cs)");
			w.WriteLine($"DATABASE blocktable={Hex(db.BlockTableId)} layertable={Hex(db.LayerTableId)} linetypetable={Hex(db.LinetypeTableId)} dimstyletable={Hex(db.DimStyleTableId)} namedobjects={Hex(db.NamedObjectsDictionaryId)}");
			foreach (var pair in db.SystemVariables)
				w.WriteLine($"SYSVAR name={Esc(pair.Key)} type={TypeName(pair.Value)} value={ValueText(pair.Value)}");
			foreach (LinetypeTableRecord r in Records<LinetypeTableRecord>(db, db.LinetypeTableId))
				w.WriteLine($"LINETYPE handle={r.Handle} name={Esc(r.Name)}");
			foreach (LayerTableRecord r in Records<LayerTableRecord>(db, db.LayerTableId))
				w.WriteLine($"LAYER handle={r.Handle} name={Esc(r.Name)} linetype={Esc(NameOf(db, r.LinetypeObjectId))} off={B(r.IsOff)} frozen={B(r.IsFrozen)}" + (r.ObjectId == db.Clayer ? " current=true" : ""));
			foreach (DimStyleTableRecord r in Records<DimStyleTableRecord>(db, db.DimStyleTableId))
				w.WriteLine($"DIMSTYLE handle={r.Handle} name={Esc(r.Name)} dimgap={N(r.Dimgap)} dimasz={N(r.Dimasz)} dimlfac={N(r.Dimlfac)} dimtxt={N(r.Dimtxt)} dimexe={N(r.Dimexe)} dimexo={N(r.Dimexo)} dimscale={N(r.Dimscale)} dimtih={B(r.Dimtih)} dimtoh={B(r.Dimtoh)} dimtad={r.Dimtad} dimdec={r.Dimdec}" + (r.ObjectId == db.Dimstyle ? " current=true" : ""));
			if (db.Find(db.NamedObjectsDictionaryId) is DBDictionary dictionary)
				foreach (DBDictionaryEntry entry in dictionary)
					if (db.Find(entry.Value) is Xrecord x)
						w.WriteLine($"XRECORD handle={x.Handle} key={Esc(entry.Key)} data=" + string.Join("|", x.Data.AsArray().Select(v => v.TypeCode + ":" + TypeName(v.Value) + ":" + ValueText(v.Value))));
			foreach (BlockTableRecord block in Records<BlockTableRecord>(db, db.BlockTableId))
			{
				w.WriteLine($"BLOCK handle={block.Handle} name={Esc(block.Name)} origin={P(block.Origin)}");
				foreach (ObjectId id in block)
					if (db.Find(id) is Entity entity)
						WriteEntity(db, entity, w);
				w.WriteLine("ENDBLOCK");
			}
		}

		private static void WriteEntity(Database db, Entity e, TextWriter w)
		{
			string common = $"handle={e.Handle} layer={Esc(NameOf(db, e.LayerId))} linetype={Esc(e.Linetype)}";
			switch (e)
			{
				case Line l:
					w.WriteLine($"LINE {common} start={P(l.StartPoint)} end={P(l.EndPoint)}");
					break;
				case Circle c:
					w.WriteLine($"CIRCLE {common} center={P(c.Center)} radius={N(c.Radius)}");
					break;
				case Arc a:
					w.WriteLine($"ARC {common} center={P(a.Center)} radius={N(a.Radius)} start={N(a.StartAngle)} end={N(a.EndAngle)}");
					break;
				case Polyline p:
					w.WriteLine($"LWPOLYLINE {common} closed={B(p.Closed)} elevation={N(p.Elevation)} vertices=" +
						string.Join(";", Enumerable.Range(0, p.NumberOfVertices).Select(i => N(p.GetPoint2dAt(i).X) + "," + N(p.GetPoint2dAt(i).Y) + "," + N(p.GetBulgeAt(i)))));
					break;
				case Polyline2d p2:
					w.WriteLine($"POLYLINE2D {common} closed={B(p2.Closed)}");
					foreach (Vertex2d v in p2.Vertices)
						w.WriteLine($"VERTEX2D handle={v.Handle} position={P(v.Position)} bulge={N(v.Bulge)}");
					break;
				case Polyline3d p3:
					w.WriteLine($"POLYLINE3D {common} closed={B(p3.Closed)}");
					foreach (PolylineVertex3d v in p3.Vertices)
						w.WriteLine($"VERTEX3D handle={v.Handle} position={P(v.Position)}");
					break;
				case AlignedDimension ad:
					w.WriteLine($"ALIGNEDDIM {common} xline1={P(ad.XLine1Point)} xline2={P(ad.XLine2Point)} dimline={P(ad.DimLinePoint)}" + DimensionKeys(ad));
					break;
				case RotatedDimension rd:
					w.WriteLine($"ROTDIM {common} rotation={N(rd.Rotation)} xline1={P(rd.XLine1Point)} xline2={P(rd.XLine2Point)} dimline={P(rd.DimLinePoint)}" + DimensionKeys(rd));
					break;
				case BlockReference br:
					w.WriteLine($"INSERT {common} block={Esc(NameOf(db, br.BlockTableRecord))} position={P(br.Position)} rotation={N(br.Rotation)} scale={N(br.ScaleX)},{N(br.ScaleY)},{N(br.ScaleZ)}");
					break;
				case Hatch h:
					w.WriteLine($"HATCH {common} elevation={N(h.Elevation)} pattern={Esc(h.PatternName)} gradient={B(h.IsGradient)}");
					foreach (HatchLoop loop in h.Loops)
						w.WriteLine($"LOOP type={(int)loop.LoopType} " + (loop.IsPolyline
							? "polyline=" + string.Join(";", loop.Polyline.Select(v => N(v.Vertex.X) + "," + N(v.Vertex.Y) + "," + N(v.Bulge)))
							: "edges=" + string.Join(";", loop.Curves.Select(Edge))));
					break;
				case Solid s:
					w.WriteLine($"SOLID {common} " + Corners(s.GetPointAt));
					break;
				case Trace t:
					w.WriteLine($"TRACE {common} " + Corners(t.GetPointAt));
					break;
				case Face f:
					w.WriteLine($"FACE {common} " + Corners(f.GetVertexAt));
					break;
				case DBText t:
					w.WriteLine($"TEXT {common} position={P(t.Position)} height={N(t.Height)} rotation={N(t.Rotation)} widthfactor={N(t.WidthFactor)} text={Esc(t.TextString)}");
					break;
				case MText m:
					w.WriteLine($"MTEXT {common} location={P(m.Location)} height={N(m.TextHeight)} rotation={N(m.Rotation)} width={N(m.Width)} text={Esc(m.Contents)}");
					break;
				case OutlinedEntity o:
					string kind = o is Region ? "REGION" : o is Wipeout ? "WIPEOUT" : "IMAGE";
					w.WriteLine($"{kind} {common} outline=" + string.Join(";", o.Outline.Select(P)));
					break;
				default:
					throw new NotSupportedException("The drawing file cannot hold a " + e.GetType().Name);
			}
		}

		private static string DimensionKeys(Dimension d) =>
			$" style={Esc(d.DimensionStyleName)} text={Esc(d.DimensionText)}" +
			(d.UsingDefaultTextPosition ? "" : " textpos=" + P(d.TextPosition)) +
			string.Concat(d.Overrides().Select(o => " " + o.Name + "=" + ValueText(o.Value)));

		private static string Edge(Curve2d curve)
		{
			if (curve is CircularArc2d a)
				return $"A:{N(a.Center.X)},{N(a.Center.Y)},{N(a.Radius)},{N(a.StartAngle)},{N(a.EndAngle)},{B(a.IsClockWise)}";
			return $"L:{N(curve.StartPoint.X)},{N(curve.StartPoint.Y)},{N(curve.EndPoint.X)},{N(curve.EndPoint.Y)}";
		}

		private static string Corners(Func<short, Point3d> corner) => $"p0={P(corner(0))} p1={P(corner(1))} p2={P(corner(2))} p3={P(corner(3))}";

		private static IEnumerable<T> Records<T>(Database db, ObjectId tableId) where T : DBObject =>
			db.Find(tableId) is SymbolTable table ? table.Select(id => db.Find(id)).OfType<T>() : Enumerable.Empty<T>();

		private static string NameOf(Database db, ObjectId id) => (db.Find(id) as SymbolTableRecord)?.Name ?? "";
		private static string Hex(ObjectId id) => id.Handle.ToString();
		/// <summary>%-escapes what would break a line into wrong tokens (UTF-8 bytes as %XX); read back with Uri.UnescapeDataString.</summary>
		private static string Esc(string text)
		{
			var sb = new System.Text.StringBuilder();
			foreach (char c in text ?? "")
			{
				if (c > ' ' && c < 127 && " %=|;:,#".IndexOf(c) < 0)
					sb.Append(c);
				else
					foreach (byte b in System.Text.Encoding.UTF8.GetBytes(c.ToString()))
						sb.Append('%').Append(b.ToString("X2"));
			}
			return sb.ToString();
		}
		private static string N(double value) => value.ToString("R", Inv);
		private static string B(bool value) => value ? "true" : "false";
		private static string P(Point3d p) => N(p.X) + "," + N(p.Y) + "," + N(p.Z);

		private static string TypeName(object value) =>
			value is double ? "double" : value is int ? "int" : value is short ? "short" : value is bool ? "bool" : "string";

		private static string ValueText(object value) =>
			value is double d ? N(d) : value is bool b ? B(b) : value is IFormattable f ? f.ToString(null, Inv) : Esc(value?.ToString());

		private static object ParseValue(string type, string text)
		{
			switch (type)
			{
				case "double": return double.Parse(text, Inv);
				case "int": return int.Parse(text, Inv);
				case "short": return short.Parse(text, Inv);
				case "bool": return bool.Parse(text);
				default: return Uri.UnescapeDataString(text);
			}
		}

		/// <summary>One line: its kind and its raw (still escaped) values.</summary>
		private sealed class Record
		{
			private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			public Record(string line, int number)
			{
				Number = number;
				string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				Kind = tokens[0].ToUpperInvariant();
				foreach (string token in tokens.Skip(1))
				{
					int eq = token.IndexOf('=');
					if (eq <= 0)
						throw Error("expected key=value, found '" + token + "'");
					values[token.Substring(0, eq)] = token.Substring(eq + 1);
				}
			}

			public string Kind { get; }
			public int Number { get; }
			public DBObject Object { get; set; }

			public bool Has(string key) => values.ContainsKey(key);
			public string Raw(string key) => values.TryGetValue(key, out string v) ? v : throw Error("missing " + key + "=");
			public string Text(string key, string fallback = "") => values.TryGetValue(key, out string v) ? Uri.UnescapeDataString(v) : fallback;
			public double Num(string key, double fallback = 0) => values.TryGetValue(key, out string v) ? Parse(v) : fallback;
			public bool Bool(string key, bool fallback = false) => values.TryGetValue(key, out string v) ? bool.Parse(v) : fallback;
			public Point3d Point(string key) => ParsePoint(Raw(key));
			public long Handle => values.TryGetValue("handle", out string v) ? long.Parse(v, NumberStyles.HexNumber, Inv) : 0;
			public long HandleOf(string key) => values.TryGetValue(key, out string v) ? long.Parse(v, NumberStyles.HexNumber, Inv) : 0;

			public double[] Numbers(string text) => text.Split(',').Select(Parse).ToArray();

			public Point3d ParsePoint(string text)
			{
				double[] c = Numbers(text);
				if (c.Length < 2 || c.Length > 3)
					throw Error("bad point '" + text + "'");
				return new Point3d(c[0], c[1], c.Length > 2 ? c[2] : 0);
			}

			private double Parse(string text) => double.TryParse(text, NumberStyles.Float, Inv, out double d) ? d : throw Error("bad number '" + text + "'");

			public FormatException Error(string message) => new FormatException("Drawing file line " + Number + ": " + message);
		}

		/// <summary>Builds a database from the records: objects first (with their handles), then tables and links.</summary>
		private sealed class Loader
		{
			private readonly Database db = new Database();
			private readonly BlockTable blocks = new BlockTable();
			private readonly LayerTable layers = new LayerTable();
			private readonly LinetypeTable linetypes = new LinetypeTable();
			private readonly DimStyleTable dimstyles = new DimStyleTable();
			private readonly DBDictionary namedObjects = new DBDictionary();
			private readonly List<(Record Record, SymbolTable Table)> tableRecords = new List<(Record, SymbolTable)>();
			private readonly List<(BlockTableRecord Block, Record Record)> entities = new List<(BlockTableRecord, Record)>();
			private readonly List<(Record Record, Xrecord X)> xrecords = new List<(Record, Xrecord)>();

			public Database Load(List<Record> records)
			{
				Record header = records.FirstOrDefault(r => r.Kind == "DATABASE");
				BlockTableRecord block = null, modelSpace = null;
				Entity vertexOwner = null;
				Hatch hatch = null;
				foreach (Record r in records)
				{
					switch (r.Kind)
					{
						case "DATABASE":
							break;
						case "SYSVAR":
							db.SystemVariables[r.Text("name")] = ParseValue(r.Raw("type"), r.Raw("value"));
							break;
						case "LINETYPE":
							Table(r, linetypes, new LinetypeTableRecord { Name = r.Text("name") });
							break;
						case "LAYER":
							Table(r, layers, new LayerTableRecord { Name = r.Text("name"), IsOff = r.Bool("off"), IsFrozen = r.Bool("frozen") });
							break;
						case "DIMSTYLE":
							Table(r, dimstyles, new DimStyleTableRecord
							{
								Name = r.Text("name"), Dimgap = r.Num("dimgap", 0.09), Dimasz = r.Num("dimasz", 0.18), Dimlfac = r.Num("dimlfac", 1),
								Dimtxt = r.Num("dimtxt", 0.18), Dimexe = r.Num("dimexe", 0.18), Dimexo = r.Num("dimexo", 0.0625), Dimscale = r.Num("dimscale", 1),
								Dimtih = r.Bool("dimtih", true), Dimtoh = r.Bool("dimtoh", true), Dimtad = (int)r.Num("dimtad"), Dimdec = (int)r.Num("dimdec", 4),
							});
							break;
						case "XRECORD":
							var x = new Xrecord { Data = new ResultBuffer(ParseData(r.Has("data") ? r.Raw("data") : "")) };
							db.Register(x, r.Handle);
							xrecords.Add((r, x));
							break;
						case "BLOCK":
							block = new BlockTableRecord { Name = r.Text("name"), Origin = r.Has("origin") ? r.Point("origin") : Point3d.Origin };
							Table(r, blocks, block);
							break;
						case "ENDBLOCK":
							block = null;
							break;
						case "VERTEX2D":
							if (!(vertexOwner is Polyline2d p2))
								throw r.Error("VERTEX2D without POLYLINE2D");
							p2.AppendVertex(Registered(new Vertex2d { Position = r.Point("position"), Bulge = r.Num("bulge") }, r));
							break;
						case "VERTEX3D":
							if (!(vertexOwner is Polyline3d p3))
								throw r.Error("VERTEX3D without POLYLINE3D");
							p3.AppendVertex(Registered(new PolylineVertex3d { Position = r.Point("position") }, r));
							break;
						case "LOOP":
							if (hatch == null)
								throw r.Error("LOOP without HATCH");
							hatch.AppendLoop(Loop(r));
							break;
						default:
							Entity entity = NewEntity(r);
							if (block == null && modelSpace == null)
								modelSpace = FindBlock(BlockTableRecord.ModelSpace) ?? NewModelSpace();
							entities.Add((block ?? modelSpace, r));
							vertexOwner = entity;
							hatch = entity as Hatch;
							Registered(entity, r);
							break;
					}
				}

				// The tables, the named objects dictionary and whatever a drawing always has.
				db.BlockTableId = db.Register(blocks, header?.HandleOf("blocktable") ?? 0);
				db.LayerTableId = db.Register(layers, header?.HandleOf("layertable") ?? 0);
				db.LinetypeTableId = db.Register(linetypes, header?.HandleOf("linetypetable") ?? 0);
				db.DimStyleTableId = db.Register(dimstyles, header?.HandleOf("dimstyletable") ?? 0);
				db.NamedObjectsDictionaryId = db.Register(namedObjects, header?.HandleOf("namedobjects") ?? 0);
				foreach (var (record, table) in tableRecords)
					table.AddExisting((SymbolTableRecord)record.Object);
				foreach (var (record, x) in xrecords)
					namedObjects.SetAt(record.Text("key"), x);
				foreach (string name in new[] { "Continuous", "ByLayer", "ByBlock" })
					if (!linetypes.Has(name))
						linetypes.Add(new LinetypeTableRecord { Name = name });
				if (!layers.Has("0"))
					layers.Add(new LayerTableRecord { Name = "0", LinetypeObjectId = linetypes["Continuous"] });
				if (!dimstyles.Has("Standard"))
					dimstyles.Add(new DimStyleTableRecord { Name = "Standard" });
				if (!blocks.Has(BlockTableRecord.ModelSpace))
					blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
				db.CurrentSpaceId = blocks[BlockTableRecord.ModelSpace];
				Record currentLayer = tableRecords.Select(t => t.Record).FirstOrDefault(r => r.Kind == "LAYER" && r.Bool("current"));
				db.Clayer = currentLayer?.Object.ObjectId ?? layers["0"];
				Record currentStyle = tableRecords.Select(t => t.Record).FirstOrDefault(r => r.Kind == "DIMSTYLE" && r.Bool("current"));
				db.Dimstyle = currentStyle?.Object.ObjectId ?? dimstyles["Standard"];
				foreach (var (record, _) in tableRecords.Where(t => t.Record.Kind == "LAYER"))
					((LayerTableRecord)record.Object).LinetypeObjectId = Lookup(linetypes, record, "linetype", "Continuous");

				// Entities: owners, layers, styles and blocks by name.
				foreach (var (owner, r) in entities)
				{
					var entity = (Entity)r.Object;
					owner.AppendExisting(entity);
					entity.LayerId = r.Has("layer") && r.Text("layer") == "" ? ObjectId.Null : Lookup(layers, r, "layer", "0");
					entity.Linetype = r.Text("linetype", "ByLayer");
					if (entity is Dimension d)
						d.DimensionStyle = Lookup(dimstyles, r, "style", "Standard");
					if (entity is BlockReference br)
						br.BlockTableRecord = Lookup(blocks, r, "block", null);
				}
				return db;
			}

			private BlockTableRecord FindBlock(string name) =>
				tableRecords.Select(t => t.Record.Object).OfType<BlockTableRecord>().FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));

			private BlockTableRecord NewModelSpace()
			{
				var modelSpace = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
				db.Register(modelSpace, 0);
				tableRecords.Add((new Record("BLOCK", 0) { Object = modelSpace }, blocks));
				return modelSpace;
			}

			private void Table(Record r, SymbolTable table, SymbolTableRecord record)
			{
				db.Register(record, r.Handle);
				r.Object = record;
				tableRecords.Add((r, table));
			}

			private T Registered<T>(T obj, Record r) where T : DBObject
			{
				if (obj.Database == null)
					db.Register(obj, r.Handle);
				r.Object = obj;
				return obj;
			}

			private static ObjectId Lookup(SymbolTable table, Record r, string key, string fallback)
			{
				string name = r.Text(key, fallback);
				if (name == null || !table.Has(name))
					throw r.Error("unknown " + key + " '" + name + "'");
				return table[name];
			}

			private static TypedValue[] ParseData(string raw) =>
				raw.Length == 0 ? new TypedValue[0] : raw.Split('|').Select(part =>
				{
					string[] p = part.Split(new[] { ':' }, 3);
					return new TypedValue(int.Parse(p[0], Inv), ParseValue(p[1], p[2]));
				}).ToArray();

			private static HatchLoop Loop(Record r)
			{
				var loop = new HatchLoop((HatchLoopTypes)(int)r.Num("type"));
				if (r.Has("polyline"))
				{
					foreach (string v in r.Raw("polyline").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
					{
						double[] c = r.Numbers(v);
						loop.Polyline.Add(new BulgeVertex(new Point2d(c[0], c[1]), c.Length > 2 ? c[2] : 0));
					}
				}
				if (r.Has("edges"))
				{
					foreach (string edge in r.Raw("edges").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
					{
						string[] parts = edge.Split(':');
						if (parts[0] == "A")
						{
							string[] a = parts[1].Split(',');
							double[] c = r.Numbers(string.Join(",", a.Take(5)));
							loop.Curves.Add(new CircularArc2d(new Point2d(c[0], c[1]), c[2], c[3], c[4], a.Length > 5 && bool.Parse(a[5])));
						}
						else
						{
							double[] c = r.Numbers(parts[1]);
							loop.Curves.Add(new LineSegment2d(new Point2d(c[0], c[1]), new Point2d(c[2], c[3])));
						}
					}
				}
				return loop;
			}

			private static Entity NewEntity(Record r)
			{
				switch (r.Kind)
				{
					case "LINE":
						return new Line(r.Point("start"), r.Point("end"));
					case "CIRCLE":
						return new Circle { Center = r.Point("center"), Radius = r.Num("radius") };
					case "ARC":
						return new Arc { Center = r.Point("center"), Radius = r.Num("radius"), StartAngle = r.Num("start"), EndAngle = r.Num("end") };
					case "LWPOLYLINE":
						var pl = new Polyline { Closed = r.Bool("closed"), Elevation = r.Num("elevation") };
						foreach (string v in r.Raw("vertices").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
						{
							double[] c = r.Numbers(v);
							pl.AddVertexAt(pl.NumberOfVertices, new Point2d(c[0], c[1]), c.Length > 2 ? c[2] : 0, 0, 0);
						}
						return pl;
					case "POLYLINE2D":
						return new Polyline2d { Closed = r.Bool("closed") };
					case "POLYLINE3D":
						return new Polyline3d { Closed = r.Bool("closed") };
					case "ALIGNEDDIM":
						return Dimension(r, new AlignedDimension(r.Point("xline1"), r.Point("xline2"), r.Point("dimline"), r.Text("text"), ObjectId.Null));
					case "ROTDIM":
						return Dimension(r, new RotatedDimension(r.Num("rotation"), r.Point("xline1"), r.Point("xline2"), r.Point("dimline"), r.Text("text"), ObjectId.Null));
					case "INSERT":
						var s = r.Has("scale") ? r.Numbers(r.Raw("scale")) : new[] { 1.0, 1.0, 1.0 };
						return new BlockReference { Position = r.Point("position"), Rotation = r.Num("rotation"), ScaleX = s[0], ScaleY = s.Length > 1 ? s[1] : s[0], ScaleZ = s.Length > 2 ? s[2] : s[0] };
					case "HATCH":
						var h = new Hatch { Elevation = r.Num("elevation") };
						h.SetPattern(r.Text("pattern", "ANSI31"), r.Bool("gradient"));
						return h;
					case "SOLID":
						var solid = new Solid();
						for (short i = 0; i < 4; i++) solid.SetPointAt(i, r.Point("p" + i));
						return solid;
					case "TRACE":
						var trace = new Trace();
						for (short i = 0; i < 4; i++) trace.SetPointAt(i, r.Point("p" + i));
						return trace;
					case "FACE":
						var face = new Face();
						for (short i = 0; i < 4; i++) face.SetVertexAt(i, r.Point("p" + i));
						return face;
					case "TEXT":
						return new DBText { Position = r.Point("position"), Height = r.Num("height", 0.2), Rotation = r.Num("rotation"), WidthFactor = r.Num("widthfactor", 1), TextString = r.Text("text") };
					case "MTEXT":
						return new MText { Location = r.Point("location"), TextHeight = r.Num("height", 0.2), Rotation = r.Num("rotation"), Width = r.Num("width"), Contents = r.Text("text") };
					case "REGION":
					case "WIPEOUT":
					case "IMAGE":
						OutlinedEntity o = r.Kind == "REGION" ? new Region() : r.Kind == "WIPEOUT" ? new Wipeout() : new RasterImage();
						o.Outline = r.Raw("outline").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(r.ParsePoint).ToList();
						return o;
					default:
						throw r.Error("unknown record " + r.Kind);
				}
			}

			private static Dimension Dimension(Record r, Dimension d)
			{
				if (r.Has("textpos")) d.TextPosition = r.Point("textpos");
				if (r.Has("dimgap")) d.Dimgap = r.Num("dimgap");
				if (r.Has("dimasz")) d.Dimasz = r.Num("dimasz");
				if (r.Has("dimlfac")) d.Dimlfac = r.Num("dimlfac");
				if (r.Has("dimtxt")) d.Dimtxt = r.Num("dimtxt");
				if (r.Has("dimexe")) d.Dimexe = r.Num("dimexe");
				if (r.Has("dimexo")) d.Dimexo = r.Num("dimexo");
				if (r.Has("dimtih")) d.Dimtih = r.Bool("dimtih");
				if (r.Has("dimtoh")) d.Dimtoh = r.Bool("dimtoh");
				if (r.Has("dimtad")) d.Dimtad = (int)r.Num("dimtad");
				return d;
			}
		}
	}
}
