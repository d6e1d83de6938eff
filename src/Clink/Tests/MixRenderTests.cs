using Clink.Engine;

namespace Clink.Tests;

/// <summary>The helpers that the tests of cuts and renders share.</summary>
internal static class MixRenderTests
{
    /// <summary>Runs <paramref name="work"/> on a multithreaded-apartment thread, as Media Foundation wants.</summary>
    internal static void OnMta(Action work) => ShareTranscoderTests.OnMta(work);

    /// <summary>What an export of tracks with these names, gains and inclusions (null: all) makes of each track.</summary>
    internal static TrackMix[] PlanFor(string[] names, float[] gains, bool[]? include) =>
        MixPlan.Export(MixPlan.Roles(names, names.Length), include!, gains);
}
