// Stand-in for the parts of the AutoCAD .NET API that Join_A, the example and the tests call.
// AutoCAD itself can't run here: this keeps a drawing in memory, does the line geometry,
// filters selections, and reads the user's answers from a TextReader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Redraw = 1, UsePickSet = 2 }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// The flags argument is dropped in this stub, unlike AutoCAD, whose attribute keeps it in
        /// a Flags property.
        /// </summary>
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector3d GetVectorTo(Point3d point) => new Vector3d(point.X - X, point.Y - Y, point.Z - Z);
        public double DistanceTo(Point3d point)
        {
            Vector3d v = GetVectorTo(point);
            return Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        }
    }

    public class Point3dCollection : List<Point3d> { }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }
    public enum Intersect { ExtendBoth }
    public enum DxfCode { Operator = -4, Start = 0 }

    public struct ObjectId
    {
        internal ObjectId(DBObject obj) { Object = obj; }
        internal DBObject Object { get; }
    }

    public class DBObject
    {
        /// <summary>
        /// Every object has an id in this stub, even before it is appended to a block, unlike
        /// AutoCAD, where an object not yet in a database has ObjectId.Null.
        /// </summary>
        public ObjectId ObjectId => new ObjectId(this);
    }

    public class Entity : DBObject
    {
        public int ColorIndex { get; set; } = 256;
        internal string DxfName => GetType().Name.ToUpperInvariant();
    }

    public class Curve : Entity
    {
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
    }

    public class Line : Curve
    {
        public Line(Point3d startPoint, Point3d endPoint) { StartPoint = startPoint; EndPoint = endPoint; }

        // Adds the point where both lines, taken as infinite, meet in XY; nothing when parallel.
        public void IntersectWith(Entity entity, Intersect intersectType, Point3dCollection points, long thisGsMarker, long otherGsMarker)
        {
            // The other entity must be a Line in this stub, or the cast throws; AutoCAD intersects
            // with any entity. The intersect type and both markers are ignored here, so every call
            // extends both lines.
            Line other = (Line)entity;
            Vector3d d1 = StartPoint.GetVectorTo(EndPoint), d2 = other.StartPoint.GetVectorTo(other.EndPoint);
            Vector3d w = StartPoint.GetVectorTo(other.StartPoint);
            double cross = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(cross) < 1e-12) return;
            double t = (w.X * d2.Y - w.Y * d2.X) / cross;
            points.Add(new Point3d(StartPoint.X + t * d1.X, StartPoint.Y + t * d1.Y, StartPoint.Z + t * d1.Z));
        }
    }

    public class SymbolTable : DBObject
    {
        internal readonly Dictionary<string, ObjectId> Records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        // An unknown name throws.
        public ObjectId this[string name] => Records[name];
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }

    public class BlockTableRecord : DBObject
    {
        public const string ModelSpace = "*Model_Space";
        internal readonly List<Entity> Entities = new List<Entity>();
        public ObjectId AppendEntity(Entity entity)
        {
            Entities.Add(entity);
            return entity.ObjectId;
        }
    }

    public class LayerTableRecord : DBObject
    {
        public bool IsOff { get; set; }
    }

    public class Database
    {
        internal readonly BlockTableRecord ModelSpace = new BlockTableRecord();

        public Database()
        {
            BlockTable blocks = new BlockTable();
            blocks.Records[BlockTableRecord.ModelSpace] = ModelSpace.ObjectId;
            LayerTable layers = new LayerTable();
            layers.Records["0"] = new LayerTableRecord().ObjectId;
            BlockTableId = blocks.ObjectId;
            LayerTableId = layers.ObjectId;
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    // Objects are changed in place, so nothing is rolled back.
    public class Transaction : IDisposable
    {
        /// <summary>
        /// The mode is ignored in this stub, so an object opened ForRead can still be changed,
        /// unlike AutoCAD, which throws on a write to an object not open for write.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Object;
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => id.Object;
        public void Commit() { }
        public void Dispose() { }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase => Application.DocumentManager.MdiActiveDocument.Database;
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = typeCode; Value = value; }
        public int TypeCode { get; }
        public object Value { get; }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Error, Cancel }

    public class SelectionFilter
    {
        private readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] values) { this.values = values; }

        // Code 0: a comma list of entity names; 62: a colour index; -4 "<OR" ... "OR>": alternatives.
        internal bool Accepts(Entity entity)
        {
            bool all = true, any = false, inGroup = false;
            foreach (TypedValue value in values)
            {
                if (value.TypeCode == (int)DxfCode.Operator)
                {
                    inGroup = (string)value.Value == "<OR";
                    if (!inGroup) all &= any;
                    any = false;
                    continue;
                }
                bool holds = value.TypeCode == 62 ? entity.ColorIndex == Convert.ToInt32(value.Value)
                    : ((string)value.Value).Split(',').Contains(entity.DxfName);
                if (inGroup) any |= holds;
                else all &= holds;
            }
            return all;
        }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => ids;
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(ObjectId[] ids)
        {
            Status = ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error;
            Value = ids.Length > 0 ? new SelectionSet(ids) : null;
        }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value) : base(status, null) { Value = value; }
        public double Value { get; }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public class KeywordCollection : List<string>
    {
        public string Default { get; set; }
    }

    public class PromptKeywordOptions
    {
        public PromptKeywordOptions(string message) { Message = message; }
        public string Message { get; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class PromptDoubleOptions
    {
        public PromptDoubleOptions(string message) { Message = message; }
        public string Message { get; }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    // Writes each prompt to the console and reads each answer as one line of the document's input.
    public class Editor
    {
        private readonly Database database;
        private readonly TextReader input;
        private ObjectId[] implied = new ObjectId[0];

        internal Editor(Database database, TextReader input) { this.database = database; this.input = input; }

        private List<Entity> Entities => database.ModelSpace.Entities;

        private static PromptSelectionResult Select(IEnumerable<Entity> entities) =>
            new PromptSelectionResult(entities.Select(e => e.ObjectId).ToArray());

        public PromptSelectionResult SelectImplied() => new PromptSelectionResult(implied);

        public void SetImpliedSelection(ObjectId[] selectedObjects) { implied = selectedObjects; }

        // Reads entity numbers, 1-based in model-space order, separated by spaces.
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            Console.Write(options.MessageForAdding);
            string[] numbers = (input.ReadLine() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return Select(numbers.Select(n => Entities[int.Parse(n) - 1]).Where(filter.Accepts));
        }

        // Every entity that lies inside or crosses the rectangle of the two corners.
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter filter)
        {
            // Each entity must be a Curve, and it is tested only as the straight segment from its
            // start point to its end point, across all of model space, unlike AutoCAD, which tests
            // the drawn shape of entities in the current view.
            return Select(Entities.Where(e => filter.Accepts(e) && Crosses((Curve)e, pt1, pt2)));
        }

        private static bool Crosses(Curve curve, Point3d pt1, Point3d pt2)
        {
            Point3d s = curve.StartPoint;
            Vector3d d = s.GetVectorTo(curve.EndPoint);
            double[] p = { -d.X, d.X, -d.Y, d.Y };
            double[] q = { s.X - Math.Min(pt1.X, pt2.X), Math.Max(pt1.X, pt2.X) - s.X, s.Y - Math.Min(pt1.Y, pt2.Y), Math.Max(pt1.Y, pt2.Y) - s.Y };
            double t0 = 0, t1 = 1;
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0) { if (q[i] < 0) return false; }
                else if (p[i] < 0) t0 = Math.Max(t0, q[i] / p[i]);
                else t1 = Math.Min(t1, q[i] / p[i]);
            }
            return t0 <= t1;
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                Console.Write($"{options.Message} [{string.Join("/", options.Keywords)}] <{options.Keywords.Default}>: ");
                string answer = input.ReadLine();
                if (answer == null) return new PromptResult(PromptStatus.Cancel, null);
                if (answer.Trim() == "") return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                string keyword = options.Keywords.Find(k => k.Equals(answer.Trim(), StringComparison.OrdinalIgnoreCase));
                if (keyword != null) return new PromptResult(PromptStatus.OK, keyword);
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                Console.Write($"{options.Message} <{options.DefaultValue}>: ");
                string answer = input.ReadLine();
                if (answer == null) return new PromptDoubleResult(PromptStatus.Cancel, 0);
                if (answer.Trim() == "" && options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, options.DefaultValue);
                if (double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    return new PromptDoubleResult(PromptStatus.OK, value);
            }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }

    // The host sets the active document.
    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public class Document
    {
        public Document(Database database, TextReader input)
        {
            Database = database;
            Editor = new Autodesk.AutoCAD.EditorInput.Editor(database, input);
        }
        public Database Database { get; }
        public Autodesk.AutoCAD.EditorInput.Editor Editor { get; }
    }
}
