/*
 * Renders a list of cylinder parts as meshes in a Viewport3D and lets the user orbit and zoom
 * around them. The camera is held as two angles and a distance around _centre. The mouse handlers
 * change these values, and UpdateCamera turns them into a position and look direction. Load
 * replaces the meshes, recentres on their bounds and resets the view, while the lights survive
 * every Clear.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Tortebex.Catalog.Viewer3D;

namespace Tortebex.Catalog.App
{
    // 内置 WPF Viewport3D 实时查看器 (鼠标长按左键拖动旋转, 滚轮缩放)
    // Embedded viewer: left-drag orbit, wheel zoom.
    public class ViewerControl : UserControl
    {
        Viewport3D _vp;
        PerspectiveCamera _cam;
        Model3DGroup _root;
        Point _last;
        bool _dragging;
        /// <summary>
        /// Angles are in radians: _theta turns around the vertical axis and _phi is the elevation.
        /// These start values apply until the first Load.
        /// </summary>
        double _theta = 0.6, _phi = 0.9, _dist = 300;
        Point3D _centre;

        public ViewerControl()
        {
            _root = new Model3DGroup();
            // Two lights from roughly opposite directions, so faces turned away from one are still
            // lit by the other.
            _root.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -1, -2)));
            _root.Children.Add(new DirectionalLight(Colors.White, new Vector3D(1, 0.5, 1)));

            _cam = new PerspectiveCamera
            {
                Position = new Point3D(0, 0, 300),
                LookDirection = new Vector3D(0, 0, -1),
                UpDirection = new Vector3D(0, 1, 0),
                FieldOfView = 45,
            };

            _vp = new Viewport3D { Camera = _cam };
            _vp.Children.Add(new System.Windows.Media.Media3D.ModelVisual3D { Content = _root });
            Content = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.White,
                Child = _vp,
            };

            // Capturing the mouse keeps MouseMove and the button-up arriving even when the pointer
            // leaves the viewport mid-drag, so _dragging is always reset.
            _vp.MouseLeftButtonDown += (s, e) => { _dragging = true; _last = e.GetPosition(_vp); _vp.CaptureMouse(); };
            _vp.MouseMove += (s, e) =>
            {
                if (!_dragging) return;
                var p = e.GetPosition(_vp);
                double dx = p.X - _last.X, dy = p.Y - _last.Y;
                _last = p;
                // The rate is 0.01 rad per pixel, so a 100-pixel drag turns 1 radian. _phi is
                // clamped to ±1.45 so the camera never reaches a pole, where the look direction
                // would line up with the fixed up vector.
                _theta -= dx * 0.01;
                _phi = Math.Max(-1.45, Math.Min(1.45, _phi + dy * 0.01));
                UpdateCamera();
            };
            _vp.MouseLeftButtonUp += (s, e) => { _dragging = false; _vp.ReleaseMouseCapture(); };
            _vp.MouseWheel += (s, e) =>
            {
                // Wheel forward scales the distance by 0.88 and backward by 1.13, clamped to
                // 20–4000. Example: 300 becomes 264 after one forward step; since 0.88 × 1.13 ≈
                // 0.994, in and out steps do not cancel exactly.
                _dist *= e.Delta > 0 ? 0.88 : 1.13;
                _dist = Math.Max(20, Math.Min(4000, _dist));
                UpdateCamera();
            };
        }

        public void Clear()
        {
            // Lights are collected and re-added after Children.Clear, so only the geometry is
            // removed.
            var lights = new List<Light>();
            foreach (var child in _root.Children)
                if (child is Light l) lights.Add(l);
            _root.Children.Clear();
            foreach (var l in lights) _root.Children.Add(l);
        }

        public void Load(List<Cyl> cyls)
        {
            Clear();
            if (cyls == null || cyls.Count == 0) return;
            // Colours cycle by part index modulo 4, so parts 1 and 3 share the same grey and part
            // 5 repeats part 1's colour.
            var colors = new[]
            {
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8c, 0x8c, 0x8c)),
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2f, 0x6f, 0xb3)),
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8c, 0x8c, 0x8c)),
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xc8, 0xc8, 0xc8)),
            };
            for (int i = 0; i < cyls.Count; i++)
            {
                var mesh = StepMesh.BuildMesh(cyls[i], 32);
                var mat = new System.Windows.Media.Media3D.DiffuseMaterial(colors[i % colors.Length]);
                // BackMaterial uses the same material, so triangles seen from behind are drawn
                // too.
                _root.Children.Add(new GeometryModel3D(mesh, mat) { BackMaterial = mat });
            }
            double cx, cy, cz, rx, rz;
            StepMesh.Bounds(cyls, out cx, out cy, out cz, out rx, out rz);
            _centre = new Point3D(cx, cy, cz);
            // The distance scales with the part extents and is at least 120. Example: rx 40 and rz
            // 200 give max(120, max(200, 320)) = 320. The angles then reset to a fixed starting
            // view.
            _dist = Math.Max(120, Math.Max(rx * 5, rz * 1.6));
            _theta = 0.55; _phi = 0.85;
            UpdateCamera();
        }

        /// <summary>
        /// Puts the camera on a sphere of radius _dist around the parts' centre and always aims it at
        /// that centre.
        /// </summary>
        void UpdateCamera()
        {
            double x = _dist * Math.Sin(_theta) * Math.Cos(_phi);
            double y = _dist * Math.Sin(_phi);
            double z = _dist * Math.Cos(_theta) * Math.Cos(_phi);
            _cam.Position = _centre + new Vector3D(x, y, z);
            _cam.LookDirection = new Vector3D(-x, -y, -z);
        }
    }
}
