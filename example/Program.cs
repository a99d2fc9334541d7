// Plays AutoCAD's part for the plug-in: loads the drawing named on the command line
// (one line a row: x1 y1 x2 y2 [colour index]), runs the commands typed at its prompt,
// takes a row of entity numbers as the pre-selection, and prints the drawing at the end.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

Database db = new Database();
List<Line> lines = new List<Line>();
using (Transaction trans = db.TransactionManager.StartTransaction())
{
    BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
    BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
    foreach (string row in File.ReadAllLines(args[0]).Where(r => r.Trim() != ""))
    {
        double[] v = row.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        Line line = new Line(new Point3d(v[0], v[1], 0), new Point3d(v[2], v[3], 0));
        if (v.Length > 4) line.ColorIndex = (int)v[4];
        btr.AppendEntity(line);
        lines.Add(line);
    }
    trans.Commit();
}
Document doc = new Document(db, Console.In);
Application.DocumentManager.MdiActiveDocument = doc;

// The commands of the plug-in, found as AutoCAD finds them when it loads the assembly.
Dictionary<string, MethodInfo> commands = typeof(Join_A.Join_A).Assembly.GetTypes()
    .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
    .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
    .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);

while (true)
{
    Console.Write("\nCommand: ");
    string input = Console.ReadLine();
    if (input == null) break;
    string[] words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (commands.TryGetValue(words[0], out MethodInfo command)) command.Invoke(null, null);
    else if (words.All(w => int.TryParse(w, out int n) && n >= 1 && n <= lines.Count))
        doc.Editor.SetImpliedSelection(words.Select(w => lines[int.Parse(w) - 1].ObjectId).ToArray());
    else Console.WriteLine($"Unknown command \"{input.Trim()}\".");
}
Console.WriteLine();
for (int i = 0; i < lines.Count; i++)
    Console.WriteLine($"{i + 1}: ({lines[i].StartPoint.X:0.###}, {lines[i].StartPoint.Y:0.###}) - ({lines[i].EndPoint.X:0.###}, {lines[i].EndPoint.Y:0.###})");
