/*
 * Pairs a RealTownPack with a list of ImportedTrainSmokeFixedSource results.
 */
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct ImportedTrainFixedSourceScan
    {
        public RealTownPack pack;
        public List<ImportedTrainSmokeFixedSource> result;
    }
}
