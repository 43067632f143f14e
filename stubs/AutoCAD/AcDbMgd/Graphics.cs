// Stand-in for AutoCAD's AcDbMgd: Autodesk.AutoCAD.Colors and the drawing side of Autodesk.AutoCAD.GraphicsInterface.
using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByColor = 194, ByAci = 195 }

    [Serializable]
    public sealed class Color
    {
        private Color(ColorMethod method, short index, byte r, byte g, byte b) { ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b; }
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);
        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method, index, 0, 0, 0);
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
    }

    [Serializable]
    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }
        public byte Alpha { get; }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    [Serializable]
    public abstract class Drawable : RXObject { }

    public enum TransientDrawingMode { DirectShortTerm = 1, DirectTopmost = 3 }

    [Serializable]
    public struct FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeFace; Bold = bold; Italic = italic; CharacterSet = characterSet; PitchAndFamily = pitchAndFamily;
        }
        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }
    }

    // What a drawable draws while it is dragged: the lines it gave, kept in order.
    public class WorldGeometry
    {
        public System.Collections.Generic.List<Point3d[]> Lines { get; } = new System.Collections.Generic.List<Point3d[]>();
        /// <summary>
        /// Adds the line to Lines in place of drawing it and always returns false, unlike AutoCAD's
        /// WorldGeometry, which draws the line and keeps no list of what it drew.
        /// </summary>
        public bool WorldLine(Point3d startPoint, Point3d endPoint) { Lines.Add(new[] { startPoint, endPoint }); return false; }
    }

    public class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }
}
