using ZalveRix.Core.RoomExposure;

namespace ZalveRix.Ui.Windows;

/// <summary>Marks the room picked in the room log in the drawing, and takes the marks away again.</summary>
public interface IRoomHighlighter
{
    void Highlight(RoomLogEntry room);
    void Clear();
}
