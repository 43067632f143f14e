/*
 * Declares the two flow units, Cfm and Gpm, and nothing else.
 */
namespace ZalveRix.Core.CfmSum
{
    public enum FlowUnit { Cfm, Gpm }
}
