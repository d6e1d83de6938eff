/*
 * Reports counter capabilities: the highest device-dependent counter id, how many counters can run
 * at once, and a one-byte count of parallel units.
 */
namespace Windows.Win32.Graphics.Direct3D11;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct D3D11_COUNTER_INFO
{
    internal D3D11_COUNTER LastDeviceDependentCounter;

    internal uint NumSimultaneousCounters;

    internal byte NumDetectableParallelUnits;
}
