// Stand-in for the DotNetARX helper library: only the member that src/ calls.
using Autodesk.AutoCAD.Geometry;

namespace DotNetARX
{
    public static class PointTools
    {
        // The point halfway between the two.
        public static Point3d MidPoint(this Point3d pt1, Point3d pt2) =>
            new Point3d((pt1.X + pt2.X) / 2, (pt1.Y + pt2.Y) / 2, (pt1.Z + pt2.Z) / 2);
    }
}
