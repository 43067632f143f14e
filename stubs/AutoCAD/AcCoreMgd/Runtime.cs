// Stand-in for AutoCAD's AcCoreMgd: the Autodesk.AutoCAD.Runtime attributes and interface AutoCAD reads to load a plug-in and find its commands.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, UsePickSet = 2, Session = 0x200000, NoBlockEditor = 0x4000000 }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) { GroupName = groupName; GlobalName = globalName; Flags = flags; }
        public string GroupName { get; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>
        /// Does nothing in this stub; in AutoCAD it moves keyboard focus to the active drawing
        /// window.
        /// </summary>
        public static void SetFocusToDwgView() { }
    }
}
