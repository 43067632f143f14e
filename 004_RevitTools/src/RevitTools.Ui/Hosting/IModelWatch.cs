/*
 * Lets a listener subscribe to ModelClosed; the interface declares no other member.
 */
using System;

namespace RevitTools.Ui.Hosting
{
    public interface IModelWatch
    {
        event EventHandler ModelClosed;
    }
}
