// Stand-in for the HelixToolkit.Wpf package (a 3D renderer for WPF), which NuGet does not serve
// here. It holds only what the app calls: a viewport control, default lights and a reader for
// sidecar meshes (.stl ASCII and binary, .obj vertices and faces).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace HelixToolkit.Wpf
{
    /// <summary>A control holding a Viewport3D with a perspective camera.</summary>
    public class HelixViewport3D : ContentControl
    {
        readonly Viewport3D _viewport = new Viewport3D();
        readonly PerspectiveCamera _camera = new PerspectiveCamera
        {
            Position = new Point3D(0, 0, 300), LookDirection = new Vector3D(0, 0, -300),
            UpDirection = new Vector3D(0, 1, 0), FieldOfView = 45
        };

        public HelixViewport3D()
        {
            _viewport.Camera = _camera;
            Content = _viewport;
        }

        public Visual3DCollection Children { get { return _viewport.Children; } }
        public bool ShowCoordinateSystem { get; set; }
        public bool ShowViewCube { get; set; }

        /// <summary>Points the camera at the centre of the content, far enough to see all of it.</summary>
        public void ZoomExtents(double animationTime)
        {
            Rect3D bounds = Rect3D.Empty;
            foreach (var mv in Children.OfType<ModelVisual3D>())
                if (mv.Content != null && !(mv.Content is Light)) bounds.Union(mv.Content.Bounds);
            if (bounds.IsEmpty) return;
            var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
            double radius = Math.Max(new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2, 1e-6);
            var dir = _camera.LookDirection;
            dir.Normalize();
            double dist = radius / Math.Sin(_camera.FieldOfView * Math.PI / 360);
            _camera.Position = center - dir * dist;
            _camera.LookDirection = dir * dist;
        }
    }

    /// <summary>Ambient light plus directional lights from three sides.</summary>
    public class DefaultLights : ModelVisual3D
    {
        public DefaultLights()
        {
            var g = new Model3DGroup();
            g.Children.Add(new AmbientLight(Color.FromRgb(64, 64, 64)));
            g.Children.Add(new DirectionalLight(Color.FromRgb(180, 180, 180), new Vector3D(-1, -1, -1)));
            g.Children.Add(new DirectionalLight(Color.FromRgb(120, 120, 120), new Vector3D(1, -1, -0.1)));
            g.Children.Add(new DirectionalLight(Color.FromRgb(60, 60, 60), new Vector3D(0.1, 1, -1)));
            Content = g;
        }
    }

    /// <summary>Reads a mesh file into a model group, chosen by its extension.</summary>
    public class ModelImporter
    {
        public Model3DGroup Load(string path, Dispatcher dispatcher = null, bool freeze = false)
        {
            var mesh = new MeshGeometry3D();
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".stl") ReadStl(File.ReadAllBytes(path), mesh);
            else if (ext == ".obj") ReadObj(File.ReadAllLines(path), mesh);
            else throw new NotSupportedException("Unsupported mesh format: " + ext);
            var mat = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(160, 170, 185)));
            var group = new Model3DGroup();
            group.Children.Add(new GeometryModel3D(mesh, mat) { BackMaterial = mat });
            if (freeze) group.Freeze();
            return group;
        }

        static void ReadStl(byte[] data, MeshGeometry3D mesh)
        {
            // Binary: 80-byte header, a triangle count, then 50 bytes a triangle; an ASCII file
            // cannot match that length exactly in practice, even when it starts with "solid".
            if (data.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(data, 80) == data.Length)
            {
                uint n = BitConverter.ToUInt32(data, 80);
                for (int t = 0; t < n; t++)
                    for (int k = 0; k < 3; k++)
                    {
                        int o = 84 + t * 50 + 12 + k * 12;
                        mesh.TriangleIndices.Add(mesh.Positions.Count);
                        mesh.Positions.Add(new Point3D(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4), BitConverter.ToSingle(data, o + 8)));
                    }
                return;
            }
            foreach (var line in Encoding.ASCII.GetString(data).Split('\n'))
            {
                var f = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 4 && f[0] == "vertex")
                {
                    mesh.TriangleIndices.Add(mesh.Positions.Count);
                    mesh.Positions.Add(new Point3D(Num(f[1]), Num(f[2]), Num(f[3])));
                }
            }
        }

        static void ReadObj(string[] lines, MeshGeometry3D mesh)
        {
            var verts = new List<Point3D>();
            foreach (var line in lines)
            {
                var f = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length >= 4 && f[0] == "v") verts.Add(new Point3D(Num(f[1]), Num(f[2]), Num(f[3])));
                else if (f.Length >= 4 && f[0] == "f")
                {
                    // "f 1 2 3", "f 1/1/1 ..." or negative indices counting back from the last
                    // vertex; polygons become a triangle fan.
                    var idx = f.Skip(1).Select(s => int.Parse(s.Split('/')[0], CultureInfo.InvariantCulture))
                               .Select(i => i < 0 ? verts.Count + i : i - 1).ToList();
                    for (int k = 1; k + 1 < idx.Count; k++)
                        foreach (int i in new[] { idx[0], idx[k], idx[k + 1] })
                        {
                            mesh.TriangleIndices.Add(mesh.Positions.Count);
                            mesh.Positions.Add(verts[i]);
                        }
                }
            }
        }

        static double Num(string s) { return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
    }
}
