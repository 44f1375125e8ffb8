// Stand-in for the AutoCAD .NET API: Autodesk.AutoCAD.DatabaseServices core (database, ids, transactions, tables, dictionaries).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
	public enum OpenMode
	{
		ForRead = 0,
		ForWrite = 1,
	}

	public struct Handle
	{
		public Handle(long value) { Value = value; }
		public long Value { get; }
		/// <summary>Upper-case hexadecimal, as AutoCAD shows handles.</summary>
		public override string ToString() => Value.ToString("X");
	}

	/// <summary>Names one object of one database; equal ids name the same object.</summary>
	public struct ObjectId : IEquatable<ObjectId>
	{
		private readonly Database database;
		private readonly long handle;

		internal ObjectId(Database database, long handle) { this.database = database; this.handle = handle; }

		public static ObjectId Null => default;
		public bool IsNull => database == null || handle == 0;
		public Handle Handle => new Handle(handle);
		public Database Database => database;

		public bool Equals(ObjectId other) => ReferenceEquals(database, other.database) && handle == other.handle;
		public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
		public override int GetHashCode() => handle.GetHashCode();
		public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
		public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
		public override string ToString() => "(" + Handle + ")";
	}

	public struct Extents3d
	{
		public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
		public Point3d MinPoint { get; private set; }
		public Point3d MaxPoint { get; private set; }

		public void AddPoint(Point3d p)
		{
			MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
			MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
		}
	}

	/// <summary>
	/// Every object a database holds. A transaction takes a copy of an object when it first opens it
	/// and copies it back when it is rolled back.
	/// </summary>
	public abstract class DBObject
	{
		internal Database database;
		internal long handle;

		public ObjectId ObjectId => database == null ? ObjectId.Null : new ObjectId(database, handle);
		public Handle Handle => new Handle(handle);
		public Database Database => database;

		internal DBObject Snapshot()
		{
			var copy = (DBObject)MemberwiseClone();
			foreach (FieldInfo field in Fields(GetType()))
			{
				object value = field.GetValue(copy);
				if (value is Array array)
					field.SetValue(copy, array.Clone());
				else if (value != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
					field.SetValue(copy, Activator.CreateInstance(value.GetType(), value));
			}
			return copy;
		}

		internal void Restore(DBObject snapshot)
		{
			foreach (FieldInfo field in Fields(GetType()))
				field.SetValue(this, field.GetValue(snapshot));
		}

		private static readonly Dictionary<Type, FieldInfo[]> fieldsByType = new Dictionary<Type, FieldInfo[]>();

		private static FieldInfo[] Fields(Type type)
		{
			lock (fieldsByType)
			{
				if (!fieldsByType.TryGetValue(type, out FieldInfo[] fields))
				{
					var all = new List<FieldInfo>();
					for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
						all.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
					fieldsByType[type] = fields = all.ToArray();
				}
				return fields;
			}
		}
	}

	public sealed class Database
	{
		private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
		private long nextHandle = 1;

		/// <summary>
		/// This stub has no public constructor, unlike AutoCAD, whose Database has a public
		/// constructor taking buildDefaultDrawing and noDocument.
		/// </summary>
		internal Database()
		{
			TransactionManager = new TransactionManager(this);
		}

		public TransactionManager TransactionManager { get; }
		public ObjectId BlockTableId { get; internal set; }
		public ObjectId LayerTableId { get; internal set; }
		public ObjectId LinetypeTableId { get; internal set; }
		public ObjectId DimStyleTableId { get; internal set; }
		public ObjectId NamedObjectsDictionaryId { get; internal set; }
		/// <summary>The space new entities go to: model space.</summary>
		public ObjectId CurrentSpaceId { get; internal set; }
		/// <summary>The current dimension style.</summary>
		public ObjectId Dimstyle { get; set; }
		/// <summary>The current layer.</summary>
		public ObjectId Clayer { get; set; }

		/// <summary>Drawing-level system variables (read from and written to the drawing file).</summary>
		internal Dictionary<string, object> SystemVariables { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		internal DBObject Find(long handle) => objects.TryGetValue(handle, out DBObject obj) ? obj : null;
		internal DBObject Find(ObjectId id) => id.IsNull || !ReferenceEquals(id.Database, this) ? null : Find(id.Handle.Value);

		/// <summary>Gives the object its handle (the next free one when 0) and makes it resolvable.</summary>
		internal ObjectId Register(DBObject obj, long handle)
		{
			if (obj.database != null)
			{
				if (!ReferenceEquals(obj.database, this))
					throw new AcException("eWrongDatabase");
				return obj.ObjectId;
			}
			if (handle == 0)
				handle = nextHandle;
			if (objects.ContainsKey(handle))
				throw new AcException("eDuplicateKey");
			nextHandle = Math.Max(nextHandle, handle + 1);
			obj.database = this;
			obj.handle = handle;
			objects.Add(handle, obj);
			TransactionManager.TopTransactionInternal?.Added(obj);
			return obj.ObjectId;
		}

		internal void Unregister(DBObject obj)
		{
			objects.Remove(obj.handle);
			obj.database = null;
			obj.handle = 0;
		}
	}

	public sealed class TransactionManager
	{
		private readonly Database database;
		private readonly List<Transaction> open = new List<Transaction>();

		internal TransactionManager(Database database) { this.database = database; }

		public Transaction StartTransaction()
		{
			var transaction = new Transaction(this, TopTransactionInternal);
			open.Add(transaction);
			return transaction;
		}

		internal Transaction TopTransactionInternal => open.Count == 0 ? null : open[open.Count - 1];
		internal void Ended(Transaction transaction) => open.Remove(transaction);
	}

	/// <summary>Keeps its changes only when committed; disposing it uncommitted rolls them back.</summary>
	public sealed class Transaction : IDisposable
	{
		private readonly TransactionManager manager;
		private readonly Transaction parent;
		private readonly Dictionary<DBObject, DBObject> snapshots = new Dictionary<DBObject, DBObject>();
		private readonly List<DBObject> added = new List<DBObject>();
		private bool ended;

		internal Transaction(TransactionManager manager, Transaction parent) { this.manager = manager; this.parent = parent; }

		/// <summary>
		/// Both GetObject overloads ignore the open mode and openErased in this stub, so any object
		/// opened through them may be changed and is snapshotted on first open. AutoCAD instead
		/// throws eNotOpenForWrite when an object opened ForRead is modified.
		/// </summary>
		public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

		public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
		{
			if (ended)
				throw new AcException("eNoActiveTransactions");
			if (id.IsNull)
				throw new AcException("eNullObjectId");
			DBObject obj = id.Database.Find(id) ?? throw new AcException("eUnknownHandle");
			Opened(obj);
			return obj;
		}

		public void AddNewlyCreatedDBObject(DBObject obj, bool add)
		{
			if (obj.Database == null)
				throw new AcException("eNoDatabase");
			if (add)
				Added(obj);
		}

		public void Commit()
		{
			if (ended)
				throw new AcException("eNoActiveTransactions");
			if (parent != null)
			{
				foreach (var pair in snapshots)
					parent.Opened(pair.Key, pair.Value);
				foreach (DBObject obj in added)
					parent.Added(obj);
			}
			End();
		}

		public void Abort()
		{
			if (ended)
				return;
			foreach (DBObject obj in added)
				if (obj.Database != null)
					obj.Database.Unregister(obj);
			foreach (var pair in snapshots)
				pair.Key.Restore(pair.Value);
			End();
		}

		public void Dispose() => Abort();

		private void End()
		{
			ended = true;
			manager.Ended(this);
		}

		internal void Opened(DBObject obj, DBObject snapshot = null)
		{
			if (!snapshots.ContainsKey(obj) && !added.Contains(obj))
				snapshots.Add(obj, snapshot ?? obj.Snapshot());
		}

		internal void Added(DBObject obj)
		{
			if (!added.Contains(obj) && !snapshots.ContainsKey(obj))
				added.Add(obj);
		}
	}

	public abstract class SymbolTableRecord : DBObject
	{
		public string Name { get; set; } = "";
	}

	/// <summary>A table of named records (blocks, layers, linetypes, dimension styles).</summary>
	public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
	{
		private List<ObjectId> records = new List<ObjectId>();

		public bool Has(string name) => Lookup(name) is ObjectId id && !id.IsNull;

		public ObjectId this[string name] => Lookup(name) ?? throw new AcException("eKeyNotFound");

		public ObjectId Add(SymbolTableRecord record)
		{
			if (Database == null)
				throw new AcException("eNoDatabase");
			if (Has(record.Name))
				throw new AcException("eDuplicateRecordName");
			ObjectId id = Database.Register(record, 0);
			records.Add(id);
			return id;
		}

		internal void AddExisting(SymbolTableRecord record)
		{
			records.Add(record.ObjectId);
		}

		private ObjectId? Lookup(string name)
		{
			foreach (ObjectId id in records)
				if (Database.Find(id) is SymbolTableRecord r && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
					return id;
			return null;
		}

		public IEnumerator<ObjectId> GetEnumerator() => records.Where(id => Database.Find(id) != null).ToList().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public sealed class BlockTable : SymbolTable { }
	public sealed class LayerTable : SymbolTable { }
	public sealed class LinetypeTable : SymbolTable { }
	public sealed class DimStyleTable : SymbolTable { }

	/// <summary>A block definition or a space: an ordered list of entities.</summary>
	public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
	{
		public const string ModelSpace = "*Model_Space";
		private List<ObjectId> entities = new List<ObjectId>();

		public Point3d Origin { get; set; }

		public ObjectId AppendEntity(Entity entity)
		{
			if (Database == null)
				throw new AcException("eNoDatabase");
			ObjectId id = Database.Register(entity, 0);
			entities.Add(id);
			return id;
		}

		internal void AppendExisting(Entity entity)
		{
			entities.Add(entity.ObjectId);
		}

		public IEnumerator<ObjectId> GetEnumerator() => entities.Where(id => Database.Find(id) != null).ToList().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public sealed class LayerTableRecord : SymbolTableRecord
	{
		public bool IsOff { get; set; }
		public bool IsFrozen { get; set; }
		public ObjectId LinetypeObjectId { get; set; }
	}

	public sealed class LinetypeTableRecord : SymbolTableRecord { }

	/// <summary>A dimension style: the dimension variables a dimension takes unless it overrides them (defaults: Standard, imperial).</summary>
	public sealed class DimStyleTableRecord : SymbolTableRecord
	{
		public double Dimgap { get; set; } = 0.09;
		public double Dimasz { get; set; } = 0.18;
		public double Dimlfac { get; set; } = 1.0;
		public double Dimtxt { get; set; } = 0.18;
		public double Dimexe { get; set; } = 0.18;
		public double Dimexo { get; set; } = 0.0625;
		public double Dimscale { get; set; } = 1.0;
		public bool Dimtih { get; set; } = true;
		public bool Dimtoh { get; set; } = true;
		public int Dimtad { get; set; }
		public int Dimdec { get; set; } = 4;
	}

	/// <summary>A dictionary of named objects (keys compared case-insensitively).</summary>
	public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
	{
		private List<DBDictionaryEntry> entries = new List<DBDictionaryEntry>();

		public bool Contains(string entryName) => IndexOf(entryName) >= 0;

		public ObjectId GetAt(string entryName)
		{
			int index = IndexOf(entryName);
			if (index < 0)
				throw new AcException("eKeyNotFound");
			return entries[index].Value;
		}

		/// <summary>Adds the object to the database (when new) under the key, replacing an older entry.</summary>
		public ObjectId SetAt(string searchKey, DBObject newValue)
		{
			if (Database == null)
				throw new AcException("eNoDatabase");
			ObjectId id = Database.Register(newValue, 0);
			int index = IndexOf(searchKey);
			if (index >= 0)
				entries[index] = new DBDictionaryEntry(entries[index].Key, id);
			else
				entries.Add(new DBDictionaryEntry(searchKey, id));
			return id;
		}

		private int IndexOf(string key) => entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase) && Database?.Find(e.Value) != null);

		public IEnumerator<DBDictionaryEntry> GetEnumerator() => entries.Where(e => Database?.Find(e.Value) != null).ToList().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public struct DBDictionaryEntry
	{
		public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
		public string Key { get; }
		public ObjectId Value { get; }
	}

	/// <summary>A record of typed values kept in a dictionary.</summary>
	public sealed class Xrecord : DBObject
	{
		private TypedValue[] data = new TypedValue[0];

		/// <summary>A copy of the values; setting replaces them.</summary>
		public ResultBuffer Data
		{
			get => new ResultBuffer(data);
			set => data = value?.AsArray() ?? new TypedValue[0];
		}
	}

	public enum DxfCode
	{
		Int32 = 90,
	}

	public struct TypedValue
	{
		public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
		public short TypeCode { get; }
		public object Value { get; }
	}

	public sealed class ResultBuffer
	{
		private readonly List<TypedValue> values = new List<TypedValue>();
		public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values ?? new TypedValue[0]); }
		public TypedValue[] AsArray() => values.ToArray();
	}

	/// <summary>The running product's services.</summary>
	public class HostApplicationServices
	{
		/// <summary>
		/// releaseMarketVersion is a fixed text in this stub, whereas AutoCAD reports the release
		/// of the running product.
		/// </summary>
		public static HostApplicationServices Current { get; } = new HostApplicationServices();
		/// <summary>The product release year, as text.</summary>
		public string releaseMarketVersion { get; } = "2025";
	}
}
