using System.Collections.Generic;

namespace ZalveRix.Core.PageSetup
{
    /// <summary>The port to the drawings: reading a setup, writing it to a copy, and checking the copy.</summary>
    public interface IPageSetupDrawingAccess
    {
        DrawingSetupRead Read(string path);

        void Write(string sourcePath, string tempPath, PageSetupInfo setup, IReadOnlyList<string> layouts);

        string Verify(string originalPath, string newPath, PageSetupInfo setup, IReadOnlyList<string> layouts);
    }

    /// <summary>What will happen to one drawing, or why it is left alone.</summary>
    public enum PageSetupStatus
    {
        /// <summary>
        /// The first two name a change. The others say why the drawing is left alone.
        /// </summary>
        WillChange,
        WillReplace,
        AlreadySame,
        NotTicked,
        NoSetup,
        OpenInAutoCad,
        ReadOnly,
        Locked,
        Missing,
        Unreadable,
        NoLayouts,
    }
}
