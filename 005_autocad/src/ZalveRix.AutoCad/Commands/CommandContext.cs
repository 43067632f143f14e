using System;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Runtime = Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ZalveRix.AutoCad.Hosting;

namespace ZalveRix.AutoCad.Commands
{
    /// <summary>
    /// What a command body gets to work with: the document, its database and editor, and how to put lines in the Command window.
    /// </summary>
    public sealed class CommandContext
    {
        /// <summary>
        /// Only code in this assembly builds a context; commands get one from CommandRunner or from
        /// Active.
        /// </summary>
        internal CommandContext(Document doc)
        {
            Document = doc;
        }

        /// <summary>The active drawing's context, for a command that runs outside CommandRunner; null with no drawing open.</summary>
        public static CommandContext Active
        {
            get
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // A new context on every read; nothing is cached, so it always follows the drawing
                // active at that moment.
                return doc == null ? null : new CommandContext(doc);
            }
        }

        public Document Document { get; }
        public Database Database => Document.Database;
        public Editor Editor => Document.Editor;

        /// <summary>The AutoCAD main window, so a dialog opened from here has an owner and belongs over AutoCAD.</summary>
        public IntPtr Owner => HostUi.MainHandle;

        /// <summary>A line in the Command window.</summary>
        public void Say(string text)
        {
            // The leading newline starts the text on its own line instead of after the current
            // prompt.
            Editor.WriteMessage("\n" + text);
        }

        /// <summary>An integer system variable; 0 when it cannot be read.</summary>
        public static int IntVariable(string name)
        {
            try
            {
                var value = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(name);
                // A null value also gives 0, so a caller cannot tell an unset variable from a real
                // 0.
                return value == null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Runtime.Exception) { return 0; }
            catch (FormatException) { return 0; }
            catch (InvalidCastException) { return 0; }
            catch (OverflowException) { return 0; }
        }
    }
}
