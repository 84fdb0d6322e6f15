// Stands in for AutoCAD's Autodesk.AutoCAD.EditorInput: prompts answered by the next typed line
// (entity numbers or ALL for a selection, x,y[,z] for a point; an empty line cancels).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, None, Cancel, Error }

    public class PromptPointOptions
    {
        public PromptPointOptions(string message) { Message = message; }
        internal string Message { get; }
        public bool AllowNone { get; set; }
    }

    public class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public Point3d Value { get; }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nSelect objects: ";
        public bool AllowDuplicates { get; set; }
    }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) { Values = value; }
        internal TypedValue[] Values { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
        public IEnumerator<SelectedObject> GetEnumerator() => ids.Select(id => new SelectedObject(id)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class Editor
    {
        private readonly Document document;
        /// <summary>The pick-first set: what stays selected on screen.</summary>
        private ObjectId[] implied = new ObjectId[0];

        internal Editor(Document document) { this.document = document; }

        public void WriteMessage(string message) => Console.Write(message);

        public PromptSelectionResult SelectImplied() => Result(implied);
        public void SetImpliedSelection(ObjectId[] selectedObjects) => implied = selectedObjects;

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);

        /// <summary>The chosen entities stay selected, as on AutoCAD's screen, until the command ends.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string line = Host.ReadInput(options.MessageForAdding);
            if (string.IsNullOrWhiteSpace(line)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            List<Entity> entities = document.Database.ModelSpace.Entities;
            IEnumerable<Entity> chosen = entities;
            if (!line.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                List<Entity> numbered = new List<Entity>();
                foreach (string word in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (int.TryParse(word, out int number) && number >= 1 && number <= entities.Count) numbered.Add(entities[number - 1]);
                chosen = numbered.Distinct();
            }
            // Only entries with code 0 (DxfCode.Start) filter, by DXF entity name; entries of any
            // other code are ignored, whereas AutoCAD's filters also match layers and other
            // properties and take logical operators.
            foreach (TypedValue value in filter?.Values ?? new TypedValue[0])
                if (value.TypeCode == (int)DxfCode.Start)
                    chosen = chosen.Where(e => e.DxfName.Equals((string)value.Value, StringComparison.OrdinalIgnoreCase));
            implied = chosen.Select(e => e.ObjectId).ToArray();
            WriteMessage($"\n{implied.Length} found");
            return Result(implied);
        }

        private static PromptSelectionResult Result(ObjectId[] ids) => new PromptSelectionResult(ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error, new SelectionSet(ids));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string line = Host.ReadInput(options.Message);
                if (string.IsNullOrWhiteSpace(line))
                    return new PromptPointResult(line != null && options.AllowNone ? PromptStatus.None : PromptStatus.Cancel, Point3d.Origin);
                string[] parts = line.Split(',');
                double[] xyz = new double[3];
                // Only two or three comma-separated absolute coordinates are accepted; AutoCAD
                // also takes relative @ input, polar input and picks on screen.
                if (parts.Length >= 2 && parts.Length <= 3 && parts.Select((p, i) => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i])).All(ok => ok))
                    return new PromptPointResult(PromptStatus.OK, new Point3d(xyz[0], xyz[1], xyz[2]));
                WriteMessage("\nPoint or option keyword required.");
            }
        }

        /// <summary>Queues the command and its answers as typed input.</summary>
        public Task CommandAsync(params object[] parameter)
        {
            foreach (object value in parameter)
                Host.Queue(Convert.ToString(value, CultureInfo.InvariantCulture) + "\n", true);
            return Task.CompletedTask;
        }
    }
}
