// Stands in for AutoCAD's Autodesk.AutoCAD.DatabaseServices: a drawing database held in memory, with
// block, layer and linetype tables, lines, circles and block references. Its file format is DxfFile's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Block = Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }
    public enum DuplicateRecordCloning { Ignore, Replace }
    public enum DwgVersion { AC1014, AC1015, AC1021 }
    public enum DxfCode { Start = 0 }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        internal short TypeCode { get; }
        internal object Value { get; }
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject target) { Target = target; }
        internal DBObject Target { get; }
        public bool IsNull => Target == null;
        public bool IsValid => Target != null;
        public bool IsErased => Target != null && Target.IsErased;
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public struct IdPair
    {
        internal IdPair(ObjectId value, bool isPrimary) { Value = value; IsPrimary = isPrimary; }
        public ObjectId Value { get; }
        /// <summary>The stand-in's mapping holds clones only.</summary>
        public bool IsCloned => true;
        public bool IsPrimary { get; }
    }

    public class IdMapping : IEnumerable<IdPair>
    {
        internal readonly Dictionary<DBObject, IdPair> Pairs = new Dictionary<DBObject, IdPair>();
        internal void Add(DBObject source, DBObject copy, bool isPrimary) => Pairs[source] = new IdPair(copy.ObjectId, isPrimary);
        public IEnumerator<IdPair> GetEnumerator() => Pairs.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DBObject : IDisposable
    {
        public ObjectId ObjectId { get; internal set; }
        internal Database Database { get; set; }
        public bool IsErased { get; internal set; }
        /// <summary>The transaction that opened the object first; once it ends, the object is closed.</summary>
        internal Transaction OpenedBy { get; set; }

        internal void AssertOpen()
        {
            if (OpenedBy != null && OpenedBy.Ended) throw new InvalidOperationException("eNotOpenForRead");
        }

        /// <summary>Objects are always open for write here.</summary>
        public void UpgradeOpen() { }
        /// <summary>
        /// Does nothing in this stub; in AutoCAD, disposing a DBObject closes it if it is open, or
        /// frees it if it was never added to a database.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class LayerTableRecord : SymbolTableRecord { }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        internal readonly List<Entity> Entities = new List<Entity>();
        public string Comments { get; set; } = "";

        internal void Append(Entity entity)
        {
            Entities.Add(entity);
            Database.Register(entity);
        }

        public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(e => e.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTable : DBObject
    {
        private readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();
        internal IEnumerable<SymbolTableRecord> Records => records;

        public bool Has(string name) => Find(name) != null;
        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new KeyNotFoundException(name);

        /// <summary>
        /// Appends even when a record of that name is already there, and Has and the indexer then
        /// find the first one; AutoCAD throws eDuplicateRecordName instead.
        /// </summary>
        public ObjectId Add(SymbolTableRecord record)
        {
            records.Add(record);
            return Database.Register(record);
        }

        internal SymbolTableRecord Find(string name) => records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }

    public abstract class Entity : DBObject
    {
        internal string Layer { get; set; } = "0";
        public abstract Extents3d? Bounds { get; }
        public abstract void TransformBy(Matrix3d transform);
        internal abstract string DxfName { get; }

        internal Entity Copy()
        {
            Entity copy = (Entity)MemberwiseClone();
            copy.ObjectId = default(ObjectId);
            copy.OpenedBy = null;
            return copy;
        }

        internal static Extents3d Span(Point3d a, Point3d b) => new Extents3d(
            new Point3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
            new Point3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)));
    }

    public class Line : Entity
    {
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public override Extents3d? Bounds => Span(StartPoint, EndPoint);
        internal override string DxfName => "LINE";

        public override void TransformBy(Matrix3d transform)
        {
            StartPoint = StartPoint.TransformBy(transform);
            EndPoint = EndPoint.TransformBy(transform);
        }

        public override string ToString() => $"LINE  Layer: {Layer}  from {StartPoint} to {EndPoint}";
    }

    public class Circle : Entity
    {
        /// <summary>Circles lie in the XY plane here, whatever the normal.</summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public override Extents3d? Bounds => Span(new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z), new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z));
        internal override string DxfName => "CIRCLE";
        public override void TransformBy(Matrix3d transform) => Center = Center.TransformBy(transform);
        public override string ToString() => $"CIRCLE  Layer: {Layer}  center {Center}  radius {Radius}";
    }

    /// <summary>Its name and block can be read only while the transaction that opened it runs.</summary>
    public class BlockReference : Entity
    {
        private ObjectId block;
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; block = blockTableRecord; }
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get { AssertOpen(); return block; } internal set => block = value; }
        internal Block Definition => (Block)block.Target;
        public string Name { get { AssertOpen(); return Definition.Name; } }
        internal override string DxfName => "INSERT";
        public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
        public override string ToString() => $"INSERT  Layer: {Layer}  block {Definition.Name}  at {Position}";

        public override Extents3d? Bounds
        {
            get
            {
                Extents3d? total = null;
                foreach (Extents3d bounds in Definition.Entities.Select(e => e.Bounds).Where(b => b.HasValue).Select(b => b.Value))
                    total = total == null ? bounds : new Extents3d(Span(total.Value.MinPoint, bounds.MinPoint).MinPoint, Span(total.Value.MaxPoint, bounds.MaxPoint).MaxPoint);
                if (total == null) return null;
                Matrix3d shift = Matrix3d.Displacement(Position.GetAsVector());
                return new Extents3d(total.Value.MinPoint.TransformBy(shift), total.Value.MaxPoint.TransformBy(shift));
            }
        }
    }

    /// <summary>Changes take effect at once in the stand-in and nothing is rolled back; Commit or Dispose
    /// ends the transaction and closes the objects that it opened first.</summary>
    public class Transaction : IDisposable
    {
        internal bool Ended { get; private set; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new ArgumentException("eNullObjectId");
            if (id.IsErased && !openErased) throw new InvalidOperationException("eWasErased");
            if (id.Target.OpenedBy == null || id.Target.OpenedBy.Ended) id.Target.OpenedBy = this;
            return id.Target;
        }

        /// <summary>A record joins its database when it is added to a table, so there is nothing left to do.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() => Ended = true;
        public void Dispose() => Ended = true;
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
        public Transaction StartOpenCloseTransaction() => new Transaction();
    }

    public class Database : IDisposable
    {
        /// <summary>
        /// The noDocument flag is ignored in this stub. Without buildDefaultDrawing the tables stay
        /// empty, so ModelSpace is null until DxfFile.Read builds the default drawing.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            BlockTableId = Register(new BlockTable());
            LayerTableId = Register(new LayerTable());
            LinetypeTableId = Register(new LinetypeTable());
            if (buildDefaultDrawing) BuildDefaultDrawing();
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();
        internal BlockTable Blocks => (BlockTable)BlockTableId.Target;
        internal Block ModelSpace => (Block)Blocks.Find(Block.ModelSpace);

        internal void BuildDefaultDrawing()
        {
            // Only model space, layer 0 and linetype Continuous are made; AutoCAD's default
            // drawing also holds paper space and the ByLayer and ByBlock linetypes, among other
            // records.
            Blocks.Add(new Block { Name = Block.ModelSpace });
            ((SymbolTable)LayerTableId.Target).Add(new LayerTableRecord { Name = "0" });
            ((SymbolTable)LinetypeTableId.Target).Add(new LinetypeTableRecord { Name = "Continuous" });
        }

        internal ObjectId Register(DBObject obj)
        {
            obj.Database = this;
            obj.ObjectId = new ObjectId(obj);
            return obj.ObjectId;
        }

        internal Block GetOrAddBlock(string name)
        {
            Block block = (Block)Blocks.Find(name);
            if (block == null) Blocks.Add(block = new Block { Name = name });
            return block;
        }

        /// <summary>Copies the entities into the block whose id is given, which may lie in another
        /// database, with the block definitions that they use (not primary in the mapping).</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            foreach (ObjectId source in identifiers)
                CloneInto((Block)id.Target, (Entity)source.Target, mapping, cloning, true);
        }

        private static void CloneInto(Block owner, Entity source, IdMapping mapping, DuplicateRecordCloning cloning, bool isPrimary)
        {
            Entity copy = source.Copy();
            if (copy is BlockReference reference)
                reference.BlockTableRecord = CloneBlock(reference.Definition, owner.Database, mapping, cloning);
            owner.Append(copy);
            mapping.Add(source, copy, isPrimary);
        }

        private static ObjectId CloneBlock(Block source, Database target, IdMapping mapping, DuplicateRecordCloning cloning)
        {
            if (mapping.Pairs.TryGetValue(source, out IdPair done)) return done.Value;
            if (cloning == DuplicateRecordCloning.Ignore && target.Blocks.Has(source.Name)) return target.Blocks[source.Name];
            Block copy = target.GetOrAddBlock(source.Name);
            copy.Entities.Clear();
            copy.Comments = source.Comments;
            mapping.Add(source, copy, false);
            foreach (Entity entity in source.Entities)
                CloneInto(copy, entity, mapping, cloning, false);
            return copy.ObjectId;
        }

        /// <summary>
        /// The version is ignored and the file is DxfFile's ASCII text whatever its name; AutoCAD's
        /// SaveAs writes a binary DWG of the given version.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version) => DxfFile.Write(this, fileName);
        /// <summary>
        /// The share option, conversion flag and password are ignored, and the file must be
        /// DxfFile's text, not AutoCAD's binary DWG.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare shareOption, bool allowCPConversion, string password) => DxfFile.Read(this, fileName);
        public void DxfIn(string fileName, string logFilename) => DxfFile.Read(this, fileName);

        /// <summary>
        /// Adds a record named ltName once the file exists, without reading the file, so
        /// AsciiDescription stays null; AutoCAD takes the definition from the .lin file.
        /// </summary>
        public void LoadLineTypeFile(string ltName, string fileName)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("eFileNotFound", fileName);
            ((SymbolTable)LinetypeTableId.Target).Add(new LinetypeTableRecord { Name = ltName });
        }

        public void Dispose() { }
    }
}
