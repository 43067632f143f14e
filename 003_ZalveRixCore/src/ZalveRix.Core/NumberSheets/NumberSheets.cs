/*
 * Declares SweepAction, with its three choices Close, Forget and Keep, and nothing else.
 */
namespace ZalveRix.Core.NumberSheets
{
    public enum SweepAction { Close, Forget, Keep }
}
