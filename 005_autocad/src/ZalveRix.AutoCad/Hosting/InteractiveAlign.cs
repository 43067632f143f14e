/*
 * Draws a coral place marker as transient graphics: a ring with four ticks along the axes, scaled
 * to the view height. Show erases and disposes the previous shapes first, so one marker shows at a
 * time, and Dispose removes it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace ZalveRix.AutoCad.Hosting
{
    internal sealed class PlaceMarker : IDisposable
    {
        private readonly List<Autodesk.AutoCAD.GraphicsInterface.Drawable> _shown = new List<Autodesk.AutoCAD.GraphicsInterface.Drawable>();

        public void Show(Core.Align.Vec at, double viewHeight)
        {
            Clear();
            try
            {
                // The radius is a fourteenth of the view height, floored so it stays positive; a
                // height of 140 gives radius 10 and width 1.
                double arm = Math.Max(viewHeight, 1e-6) / 14.0;
                double width = arm / 10.0;
                var bar = new Polyline();
                // Two vertices with bulge 1 are two half circles, so the closed polyline is a
                // circle of radius arm centred on the point.
                bar.AddVertexAt(0, new Point2d(at.X - arm, at.Y), 1, width, width);
                bar.AddVertexAt(1, new Point2d(at.X + arm, at.Y), 1, width, width);
                bar.Closed = true;
                Add(bar);
                foreach (var axis in new[] { Tuple.Create(1.0, 0.0), Tuple.Create(0.0, 1.0) })
                {
                    foreach (double sign in new[] { -1.0, 1.0 })
                    {
                        var rib = new Polyline();
                        // Ticks run from 0.6 to 1.4 radii out from the centre, so they cross the
                        // ring; radius 10 gives 6 to 14.
                        rib.AddVertexAt(0, new Point2d(at.X + sign * axis.Item1 * arm * 0.6,
                                at.Y + sign * axis.Item2 * arm * 0.6), 0, width, width);
                        rib.AddVertexAt(1, new Point2d(at.X + sign * axis.Item1 * arm * 1.4,
                                at.Y + sign * axis.Item2 * arm * 1.4), 0, width, width);
                        Add(rib);
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // A failure is only logged, and shapes added before it stay in the list to be
                // erased by the next Show or Dispose.
                Ui.Diagnostics.Log.Warn("The place could not be marked: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                Ui.Diagnostics.Log.Warn("The place could not be marked: " + ex.Message);
            }
        }

        static readonly Autodesk.AutoCAD.Colors.Color Coral = Autodesk.AutoCAD.Colors.Color.FromRgb(255, 107, 74);

        private void Add(Polyline shape)
        {
            shape.Color = Coral;
            Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager.AddTransient(
                shape, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost, 128,
                new IntegerCollection());
            _shown.Add(shape);
        }

        private void Clear()
        {
            foreach (var shape in _shown)
            {
                try
                {
                    Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager
                        .EraseTransient(shape, new IntegerCollection());
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
                // Each shape is disposed even when erasing it threw, since the marker owns the
                // polylines it created.
                shape.Dispose();
            }
            _shown.Clear();
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
