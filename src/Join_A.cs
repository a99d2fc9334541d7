/*
 * Runs the JA command, which closes small breaks between Line entities by extending or trimming
 * each pair to their common intersection. The user picks curves, either beforehand or at a prompt,
 * and enters a maximum gap width. The free ends of the picked curves are then paired with their
 * nearest partner. Each pair closer than twice the width marks a break, and a crossing window
 * around its midpoint must catch exactly two Lines for JoinBothLine to join them. All edits run in
 * one transaction, and further helpers prompt for Y/N or a number and switch a layer off or on.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DotNetARX;

namespace Join_A
{
    public static partial class Join_A
    {
        // 直接选断点的直线和断线
        [CommandMethod("JA", CommandFlags.UsePickSet|CommandFlags.Redraw)]
        public static void box1()
        {
            //首先取得当前图形，以及当前图形的编辑器
            Database db = HostApplicationServices.WorkingDatabase;
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.
                Application.DocumentManager.MdiActiveDocument;
            Editor ed = acDoc.Editor;
            List<DBObject> ents = new List<DBObject>();
            // PromptSelectEnts takes the pickfirst set when one exists, otherwise an interactive
            // pick; on false nothing else runs.
            if (PromptSelectEnts("\n请选择实线:", "LWPOLYLINE,LINE,ARC,SPLINE", ref ents))//选一条直线
            {

                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    //以读方式打开块表
                    BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    //以写的方式打开模型空间块表记录
                    BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    SelectionFilter filter = new SelectionFilter(new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, "LWPOLYLINE,LINE,ARC,SPLINE")    //按类型选择
                });
                    // Only entities of these four types whose color is 0, 7 or 256 (ByLayer) are
                    // found at a break; curves in any other explicit color are never picked up.
                    SelectionFilter filter1 = new SelectionFilter(new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start,"LWPOLYLINE,LINE,ARC,SPLINE" ),//K[0]多段线P[1]线段L[2]圆弧A[3]样条曲线（SPLINE)
                    new TypedValue((int)DxfCode.Operator,"<OR"),//并集操作开始
                    new TypedValue(62,0),//颜色黑
                    new TypedValue(62,7),//颜色白
                    new TypedValue(62,256),//随层
                    new TypedValue((int)DxfCode.Operator,"OR>"),//并集操作结束
                });
                    // A break needs at least two curves, one on each side.
                    if (ents.Count < 2) return;
                    // A cancelled prompt gives 0, so the gap test below rejects every pair that is
                    // any distance apart.
                    double width = GetWidth();//多段线宽度
                    bool isCenter = firdyinput("\n是否将断点处连成直线");

                    // Ends that touch another picked curve's end are dropped, so each break shows
                    // up as two close leftover points.
                    List<Point3d> PointCollection = OutSidePoint(ed, db, ents);
                    // Each pass takes the first free end, finds its nearest partner and removes
                    // both, or drops just the first end when no partner is close enough.
                    do
                    {

                        // Guards the first pass when no free ends were found; later passes always
                        // start with at least two points.
                        if (PointCollection.Count == 0) return;

                        double distance = 0.0;//计算两点之间的距离
                        double min = double.MaxValue;//记录两点之间的最近距离
                        int index = 0;//记录最近距离所在point下标位置
                        // The loop starts at 1 so the first point is never compared with itself;
                        // with a single point it does not run, min stays MaxValue and the gap test
                        // ends the search. For points (0,0), (2,0) and (10,0) it gives min 2 and
                        // index 1.
                        for (int i = 1; i < PointCollection.Count; i++)
                        {
                            distance = PointCollection[0].DistanceTo(PointCollection[i]);
                            if (distance < min)
                            {
                                min = distance;
                                index = i;
                            }
                        }
                        // Ends farther apart than twice the gap width are not a break. With width
                        // 3, only pairs closer than 6 are joined. An unmatched first point is
                        // dropped and the search goes on, but once two or fewer points remain the loop
                        // stops.
                        if (min > width * 2)
                        {
                            if (PointCollection.Count > 2)
                            {
                                PointCollection.RemoveAt(0);
                                continue;
                            }
                            else break;
                        }

                        // For (0,0) and (2,0) the centre is (1,0).
                        Point3d centerPoint = PointCollection[0].MidPoint(PointCollection[index]);//得到折断处中心点

                        // The window is a square of side 2*width flattened to Z=0; with width 3
                        // and centre (1,0) its corners are (-2,-3) and (4,3).
                        Point3d basepoint1 = new Point3d(centerPoint.X - width, centerPoint.Y - width, 0);
                        Point3d basepoint2 = new Point3d(centerPoint.X + width, centerPoint.Y + width, 0);
                        PromptSelectionResult psr = ed.SelectCrossingWindow(basepoint1, basepoint2, filter1);
                        if (psr.Status == PromptStatus.OK)
                        {
                            SelectionSet set = psr.Value;
                            // With more or fewer than two entities in the window the whole search
                            // stops here, not just this pair.
                            if (set.Count != 2)
                                break;
                            List<Line> lines = new List<Line>();
                            foreach (var objectId in set.GetObjectIds())
                            {
                                // Only Line entities can be handed to JoinBothLine; the cast
                                // yields null for polylines, arcs and splines, and such a pair is left.
                                lines.Add(trans.GetObject(objectId, OpenMode.ForWrite, true) as Line);
                            }
                            if (lines[0] != null && lines[1] != null) JoinBothLine(lines[0], lines[1]);
                        }
                        // index is always above 0, so removing it first keeps position 0 valid;
                        // removing 0 first would shift the partner down one slot and the wrong
                        // point would go.
                        PointCollection.RemoveAt(index);
                        PointCollection.RemoveAt(0);
                    }
                    while (PointCollection.Count > 1);
                    // Commit applies every join made in the loop.
                    trans.Commit();
                }
            }
        }
        // 连接两条直线，使得直线对齐
        public static void JoinBothLine(Line OneLine, Line TwoLine)
        {
            Point3dCollection PointColl = new Point3dCollection();
            // ExtendBoth intersects the infinite extensions of both lines, so the meeting point
            // may lie beyond either segment. Parallel or collinear lines have none and are left as they are.
            OneLine.IntersectWith(TwoLine, Intersect.ExtendBoth,  PointColl, 0L, 0L);
            if (PointColl.Count == 0) return;

            // The end nearer the intersection moves onto it, which extends a line across a gap or
            // trims an overlap. For a line (0,0)-(5,0) meeting at (6,0) the end is nearer, so
            // EndPoint becomes (6,0); on a tie EndPoint moves.
            if (OneLine.StartPoint.DistanceTo(PointColl[0]) < OneLine.EndPoint.DistanceTo(PointColl[0]))
                OneLine.StartPoint = PointColl[0];
            else OneLine.EndPoint = PointColl[0];
            // The same rule moves one end of the second line, so both lines end exactly at the
            // shared point.
            if (TwoLine.StartPoint.DistanceTo(PointColl[0]) < TwoLine.EndPoint.DistanceTo(PointColl[0]))
                TwoLine.StartPoint = PointColl[0];
            else TwoLine.EndPoint = PointColl[0];
        }

        // 是否布尔输入
        public static bool firdyinput(string prompt)
        {
            //首先取得当前图形，以及当前图形的编辑器
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            //定义有关字符串输入的参数选项，可限定选择
            PromptKeywordOptions promptOptions = new PromptKeywordOptions(prompt);
            promptOptions.Keywords.Add("Y");
            promptOptions.Keywords.Add("N");
            // With N as the default, pressing Enter answers no.
            promptOptions.Keywords.Default = "N";
            PromptResult result = ed.GetKeywords(promptOptions);
            switch (result.StringResult)
            {
                case "Y":
                    return true;
                case "N":
                    return false;
                // Any other result, such as a cancel, also gives false.
                default:
                    return false;
            }
        }
        // 图层关闭(灯泡变暗)
        public static void off_Layer(string layerName)
        {
            //首先获得当前图形文档
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            //启动一个事物处理
            Transaction trans = db.TransactionManager.StartTransaction();
            // Disposing the transaction without Commit would drop the layer change, so Commit must
            // come before the end of the block.
            using (trans)
            {
                LayerTable layerTable = trans.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;//获取图层表
                LayerTableRecord layer = trans.GetObject(layerTable[layerName], OpenMode.ForWrite) as LayerTableRecord;//获取图层表记录
                if (!layer.IsOff)//将图层关闭
                {
                    layer.IsOff = true;
                }
                trans.Commit();
            }
        }
        // 图层打开(灯亮)
        public static void on_Layer(string layerName)
        {
            //首先获得当前图形文档
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            //启动一个事物处理
            Transaction trans = db.TransactionManager.StartTransaction();
            // As in off_Layer, the change is kept only because Commit runs inside the using block.
            using (trans)
            {
                LayerTable layerTable = trans.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;//获取图层表
                LayerTableRecord layer = trans.GetObject(layerTable[layerName], OpenMode.ForWrite) as LayerTableRecord;//获取图层表记录
                if (layer.IsOff)//将图层打开
                {
                    layer.IsOff = false;
                }
                trans.Commit();
            }
        }
        // 选择直线 包括预先选择
        public static bool PromptSelectEnts(string prompt, string entTypeFilter, ref List<DBObject> ents)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = HostApplicationServices.WorkingDatabase;
            // SelectImplied reads the pickfirst set, which the command can see because of
            // UsePickSet; it reports Error when nothing was picked beforehand.
            PromptSelectionResult PSR = ed.SelectImplied();//是否存在预选对象集
            if (PSR.Status == PromptStatus.Error)//不存在预选对象则返回错误，这里根据不不同种类的状态有相应不同处理方案
            {
                PromptSelectionOptions PSO = new PromptSelectionOptions();
                PSO.MessageForAdding = prompt;
                // Same type and color filter as the command's window pick, so the picked curves
                // and the curves found at a break come from one set of rules.
                SelectionFilter filter1 = new SelectionFilter(new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start,"LWPOLYLINE,LINE,ARC,SPLINE" ),//K[0]多段线P[1]线段L[2]圆弧A[3]样条曲线（SPLINE)
                    new TypedValue((int)DxfCode.Operator,"<OR"),//并集操作开始
                    new TypedValue(62,0),//颜色黑
                    new TypedValue(62,7),//颜色白
                    new TypedValue(62,256),//随层
                    new TypedValue((int)DxfCode.Operator,"OR>"),//并集操作结束
                });
                PromptSelectionResult selRes = ed.GetSelection(PSO, filter1);
                SelectionSet ss = selRes.Value;
                // The result is tested through a null Value, not through its status.
                if (ss != null)
                {
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        foreach (var objectId in ss.GetObjectIds())
                        {
                            //将选择的对象增加到动态数组中
                            DBObject EntObj = trans.GetObject(objectId, OpenMode.ForWrite);// 此时以写方式判断肯定没问题
                            ents.Add(EntObj);
                        }
                        trans.Commit();
                    }
                    // ents is appended to, not cleared, so any objects already in it count toward
                    // this result.
                    return (ents.Count > 0);//如果选择对象集中有对象
                }
                else return false;
            }
            else//预选对象集中已有对象
            {
                //选后清除预选对象集
                ed.SetImpliedSelection(new ObjectId[0]);
                // The pickfirst set has already been cleared by this point, even when the status
                // is not OK.
                if (PSR.Status == PromptStatus.OK)
                {
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        foreach (var objectId in PSR.Value.GetObjectIds())
                        {// 此时以写方式判断肯定没问题
                            DBObject EntObj = trans.GetObject(objectId, OpenMode.ForWrite);
                            ents.Add(EntObj);
                        }
                        trans.Commit();
                    }
                    return (ents.Count > 0);
                }
                else return false;
            }
        }
        // 得到宽度
        public static double GetWidth()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            //通过Editor的GetDouble获得一个浮点数
            PromptDoubleOptions pdo = new PromptDoubleOptions("\n请输入连接口的最大宽度");
            //默认宽度为3
            pdo.DefaultValue = 3;
            // UseDefaultValue lets Enter accept 3.
            pdo.UseDefaultValue = true;
            PromptDoubleResult pr = ed.GetDouble(pdo);
            // Any status other than OK, such as a cancel, returns 0.
            if (pr.Status == PromptStatus.OK)
            {
                return pr.Value;
            }
            else return 0;
        }

        // 判断两点是否相等
        private static bool IsEqual(Point2d firstPoint, Point2d secondPoint, double tol)
        {
            // Compares X and Y separately, so the match area is a square, not a circle, and Z is
            // ignored; with tol 1e-6, (0,0) and (5e-7,5e-7) are equal.
            return Math.Abs(firstPoint.X - secondPoint.X) < tol && Math.Abs(firstPoint.Y - secondPoint.Y) < tol;
        }

        // 得到曲线的外端点(与其它端点都不重合的端点)
        private static List<Point3d> OutSidePoint(Editor ed, Database db, List<DBObject> ents)
        {
            // Start and end of each Curve are stored in selection order; objects that are not
            // curves add nothing.
            List<Point3d> endPoints = new List<Point3d>();
            foreach (DBObject obj in ents)
            {
                Curve curve = obj as Curve;
                if (curve != null)
                {
                    endPoints.Add(curve.StartPoint);
                    endPoints.Add(curve.EndPoint);
                }
            }
            List<Point3d> outPoints = new List<Point3d>();
            // Every end is checked against all other ends, so the work grows with the square of
            // the end count.
            for (int i = 0; i < endPoints.Count; i++)
            {
                bool isShared = false;
                for (int j = 0; j < endPoints.Count; j++)
                {
                    // For lines (0,0)-(5,0) and (5,0)-(9,0), the shared (5,0) marks both copies,
                    // leaving (0,0) and (9,0) free. A closed curve's start and end coincide, so it
                    // adds no free ends.
                    if (i != j && IsEqual(new Point2d(endPoints[i].X, endPoints[i].Y), new Point2d(endPoints[j].X, endPoints[j].Y), 1e-6))
                        isShared = true;
                }
                if (!isShared) outPoints.Add(endPoints[i]);
            }
            return outPoints;
        }

    }
}
