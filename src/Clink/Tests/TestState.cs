namespace Clink.Tests;

/// <summary>How a single test ended; a skip is neither a pass nor a failure.</summary>
internal enum TestState
{
    Passed,
    Failed,
    Skipped,
}
