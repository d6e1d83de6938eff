namespace Clink;

/// <summary>The animated scene a sample clip is drawn with (SampleFrames).</summary>
internal enum SampleScene { SynthwaveDrive, Cells, Spire, Warp, Shards, Plasma, Orbits }
