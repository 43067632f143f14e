/*
 * Forwards Describe to SideDatabaseAccess with the same entity, transaction, layer table and
 * factor, and returns its TextCandidate unchanged.
 */
using Autodesk.AutoCAD.DatabaseServices;
using ZalveRix.AutoCad.Logic;
using ZalveRix.AutoCad.NumberSheets;
using ZalveRix.Core.NumberSheets;

namespace ZalveRix.AutoCad.NumberSheets
{
    internal static class SideDatabaseAccessPublic
    {
        public static TextCandidate Describe(Entity entity, Transaction tr, LayerTable layers, double factor)
        {
            return SideDatabaseAccess.Describe(entity, tr, layers, factor);
        }
    }
}
