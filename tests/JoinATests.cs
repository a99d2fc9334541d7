using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using Plugin = Join_A.Join_A;

// One class: the active document is global.
public class JoinATests
{
    static Line L(double x1, double y1, double x2, double y2, int colour = 256) =>
        new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)) { ColorIndex = colour };

    // Makes the active document as the example does: the lines in model space, the input a string.
    static Editor Open(string input, params Curve[] lines)
    {
        Database db = new Database();
        using (Transaction trans = db.TransactionManager.StartTransaction())
        {
            BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            foreach (Curve curve in lines) btr.AppendEntity(curve);
            trans.Commit();
        }
        Application.DocumentManager.MdiActiveDocument = new Document(db, new StringReader(input));
        return Application.DocumentManager.MdiActiveDocument.Editor;
    }

    static void AssertLine(Line line, double x1, double y1, double x2, double y2)
    {
        Assert.Equal(new Point3d(x1, y1, 0), line.StartPoint);
        Assert.Equal(new Point3d(x2, y2, 0), line.EndPoint);
    }

    // An arc, as far as the crossing window sees it.
    class Arc : Curve { }

    // A corner broken at (10,0): the gap between (9,0) and (10,1) is under 6.
    static Line[] BrokenCorner(double x = 0) => new[] { L(x, 0, x + 9, 0), L(x + 10, 1, x + 10, 10) };

    [Fact]
    public void JA_ClosesABrokenCornerInTheExample()
    {
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        Console.SetIn(new StringReader("JA\n1 2 3 4 5\n\nN\n"));
        Assembly.Load("Example").EntryPoint.Invoke(null, new object[] { new[] { "drawing.txt" } });
        Assert.EndsWith("1: (0, 0) - (10, 0)\n2: (10, 0) - (10, 10)\n3: (20, 0) - (30, 0)\n4: (30, 0) - (30, 10)\n5: (12, -10) - (12, 20)\n",
            output.ToString());
    }

    [Fact]
    public void JA_TakesAndClearsThePreSelection()
    {
        Line[] lines = BrokenCorner();
        Editor ed = Open("\nN\n", lines);
        ed.SetImpliedSelection(new[] { lines[0].ObjectId, lines[1].ObjectId });
        Plugin.box1();
        AssertLine(lines[0], 0, 0, 10, 0);
        Assert.Equal(PromptStatus.Error, ed.SelectImplied().Status);
    }

    [Fact]
    public void Layers_SwitchOffAndOn_UnknownNameThrows()
    {
        Open("");
        Database db = Application.DocumentManager.MdiActiveDocument.Database;
        Transaction trans = db.TransactionManager.StartTransaction();
        LayerTableRecord layer = (LayerTableRecord)trans.GetObject(((LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead))["0"], OpenMode.ForRead);
        Plugin.off_Layer("0");
        Assert.True(layer.IsOff);
        Plugin.on_Layer("0");
        Assert.False(layer.IsOff);
        Assert.ThrowsAny<Exception>(() => Plugin.off_Layer("missing"));
    }

    [Fact]
    public void Prompts_GiveAnswersAndDefaults()
    {
        Open("y\n\n");
        Assert.True(Plugin.firdyinput("?"));
        Assert.False(Plugin.firdyinput("?"));
        Open("\n");
        Assert.Equal(3, Plugin.GetWidth());
        Assert.Equal(0, Plugin.GetWidth());
    }

    [Fact]
    public void JoinBothLine_MeetsBeyondTheSegments()
    {
        Line one = L(0, 0, 4, 0), two = L(10, 10, 10, 2);
        Plugin.JoinBothLine(one, two);
        AssertLine(one, 0, 0, 10, 0);
        AssertLine(two, 10, 10, 10, 0);
    }

    [Theory]
    [InlineData("\n")]                // nothing selected
    [InlineData("1\n\nN\n")]          // a single line, short enough to pair its own ends
    [InlineData("1 2\n0.6\nN\n")]     // a gap of 1.41, wider than twice the width, in a window that crosses both
    public void JA_LeavesTheDrawingAlone(string input)
    {
        Line[] lines = { L(9, 0, 7, 0), L(10, 1, 10, 10) };
        Open(input, lines);
        Plugin.box1();
        AssertLine(lines[0], 9, 0, 7, 0);
        AssertLine(lines[1], 10, 1, 10, 10);
    }

    [Fact]
    public void JA_SkipsRedLinesAndSharedEnds()
    {
        // A closed corner with a stray line through it, a red line that crosses the window of the broken corner after it.
        Line[] lines = { L(0, 0, 10, 0), L(0, 0, 0, 10), L(-1, 5, 28, -1, 1), L(-2, -2, 2, 2), BrokenCorner(20)[0], BrokenCorner(20)[1] };
        Open("1 2 3 5 6\n\nN\n", lines);
        Plugin.box1();
        AssertLine(lines[1], 0, 0, 0, 10);
        AssertLine(lines[4], 20, 0, 30, 0);
    }

    [Fact]
    public void JA_StopsWhenAWindowCrossesOtherThanTwo()
    {
        List<Line> lines = new List<Line>(BrokenCorner());
        lines.Add(L(8, -2, 8, 2));
        lines.AddRange(BrokenCorner(20));
        Open("1 2 4 5\n\nN\n", lines.ToArray());
        Plugin.box1();
        AssertLine(lines[0], 0, 0, 9, 0);
        AssertLine(lines[3], 20, 0, 29, 0);
    }

    [Fact]
    public void JA_SkipsParallelLinesAndOtherCurvesAndGoesOn()
    {
        // A straight line broken at (9.5,0), a break between an arc and a line, then a broken corner.
        Arc arc = new Arc { StartPoint = new Point3d(60, 0, 0), EndPoint = new Point3d(69, 0, 0) };
        Line[] corner = BrokenCorner(40);
        Open("1 2 3 4 5 6\n\nN\n", L(0, 0, 9, 0), L(10, 0, 20, 0), arc, L(70, 1, 70, 10), corner[0], corner[1]);
        Plugin.box1();
        AssertLine(corner[0], 40, 0, 50, 0);
    }

    [Fact]
    public void JA_LeavesALoneFreeEndAlone()
    {
        // A closed triangle with a spur off one corner: the spur's end is the only free end.
        Line spur = L(0, 0, -10, 0);
        Open("1 2 3 4\n\nN\n", L(0, 0, 20, 0), L(20, 0, 20, 20), L(20, 20, 0, 0), spur, L(-11, -5, -11, 5));
        Plugin.box1();
        AssertLine(spur, 0, 0, -10, 0);
    }
}
