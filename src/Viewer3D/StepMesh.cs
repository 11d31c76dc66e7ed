using System;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;

namespace Tortebex.Catalog.Viewer3D
{
    /// <summary>参数化圆柱。</summary>
    public class Cyl { public double Z0, Z1, R, X; }

    public static class StepMesh
    {
        /// <summary>解析 STEP 中的 CYLINDRICAL_SURFACE: (R, X=Cx, z0, z1)。</summary>
        public static System.Collections.Generic.List<Cyl> Parse(string step)
        {
            // Radii and points are collected separately and paired by order: the k-th radius goes
            // with the 2k-th and (2k+1)-th matched points, so the file must list them in that
            // sequence.
            var rs = new System.Collections.Generic.List<double>();
            foreach (Match m in Regex.Matches(step, @"CYLINDRICAL_SURFACE\('',#\d+,([\d.]+)\);"))
                rs.Add(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
            var xs = new System.Collections.Generic.List<double>();
            var zs = new System.Collections.Generic.List<double>();
            // Only points with a Y of zero (0, 0. or 0.0) match, so any point off the XZ plane is
            // skipped and shifts the pairing of the later cylinders.
            foreach (Match m in Regex.Matches(step, @"CARTESIAN_POINT\('',\((-?[\d.]+),-?0\.?0*,(-?[\d.]+)\)\);"))
            {
                xs.Add(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
                zs.Add(double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            var res = new System.Collections.Generic.List<Cyl>();
            // Stops at whichever list runs out first; a radius with no full pair of points is
            // dropped, and a file with no matches gives an empty list.
            for (int k = 0; k < rs.Count && 2 * k + 1 < zs.Count; k++)
            {
                double za = zs[2*k], zb = zs[2*k+1];
                // Z0 is kept at or below Z1 whichever order the two points came in; X comes from
                // the first point of the pair.
                res.Add(new Cyl { Z0 = Math.Min(za,zb), Z1 = Math.Max(za,zb), R = rs[k], X = xs[2*k] });
            }
            return res;
        }

        /// <summary>生成带侧面法线的圆柱(带盖)网格, 顶盖 z1, 底盖 z0。</summary>
        public static MeshGeometry3D BuildMesh(Cyl c, int segments = 32)
        {
            var g = new MeshGeometry3D();
            var pts = new System.Collections.Generic.List<Point3D>();
            var nors = new System.Collections.Generic.List<Vector3D>();
            // 侧面
            for (int i = 0; i < segments; i++)
            {
                // Ring i sits at angle 2πi/segments; with 32 segments that is a step of 11.25°.
                double a = 2 * Math.PI * i / segments;
                double x = Math.Cos(a) * c.R + c.X, y = Math.Sin(a) * c.R;
                pts.Add(new Point3D(x, y, c.Z0)); var n = new Vector3D(x - c.X, y, 0); n.Normalize(); nors.Add(n);
            }
            for (int i = 0; i < segments; i++)
            {
                double a = 2 * Math.PI * i / segments;
                double x = Math.Cos(a) * c.R + c.X, y = Math.Sin(a) * c.R;
                pts.Add(new Point3D(x, y, c.Z1)); var n = new Vector3D(x - c.X, y, 0); n.Normalize(); nors.Add(n);
            }
            for (int i = 0; i < segments; i++)
            {
                // Vertices 0..segments-1 form the bottom ring and segments..2*segments-1 the top
                // ring; the modulo closes the last quad back onto vertex 0. Counter-clockwise
                // seen from outside, so the front faces point outward like the normals.
                int b0 = i, t0 = segments + i, b1 = (i + 1) % segments, t1 = segments + (i + 1) % segments;
                g.TriangleIndices.Add(b0); g.TriangleIndices.Add(b1); g.TriangleIndices.Add(t0);
                g.TriangleIndices.Add(b1); g.TriangleIndices.Add(t1); g.TriangleIndices.Add(t0);
            }
            // 顶底盖
            pts.Add(new Point3D(c.X, 0, c.Z1)); // top center (z1)
            nors.Add(new Vector3D(0, 0, 1));
            int topC = pts.Count - 1;
            pts.Add(new Point3D(c.X, 0, c.Z0)); // bottom center
            nors.Add(new Vector3D(0, 0, -1));
            int botC = pts.Count - 1;
            for (int i = 0; i < segments; i++)
            {
                int t0 = segments + i, t1 = segments + (i + 1) % segments;
                g.TriangleIndices.Add(topC); g.TriangleIndices.Add(t0); g.TriangleIndices.Add(t1); // 顶盖朝上
                // Reversed winding relative to the top cap makes the bottom faces point toward -Z;
                // (i+1)%segments is written out as a conditional here.
                g.TriangleIndices.Add(botC); g.TriangleIndices.Add((i + 1) % segments == 0 ? 0 : i + 1); g.TriangleIndices.Add(i); // 底盖朝下
            }
            g.Positions = new Point3DCollection(pts);
            g.Normals = new Vector3DCollection(nors);
            return g;
        }

        /// <summary>从所有圆柱求整体中心与半径/高度 (用于相机适配)。</summary>
        public static void Bounds(System.Collections.Generic.List<Cyl> cyls,
            out double cx, out double cy, out double cz, out double r, out double h)
        {
            // With an empty list the bounds stay at their start values, so cx, cz, r and h come out
            // meaningless; cy is always 0, since every axis lies in the XZ plane. r is half the
            // width across X, so cylinders off the axis stay in view.
            cy = 0; double z0 = double.MaxValue, z1 = double.MinValue, x0 = double.MaxValue, x1 = double.MinValue;
            foreach (var c in cyls)
            {
                z0 = Math.Min(z0, c.Z0); z1 = Math.Max(z1, c.Z1); x0 = Math.Min(x0, c.X - c.R); x1 = Math.Max(x1, c.X + c.R);
            }
            cx = (x0 + x1) / 2; cz = (z0 + z1) / 2; h = z1 - z0; r = (x1 - x0) / 2;
        }
    }
}
