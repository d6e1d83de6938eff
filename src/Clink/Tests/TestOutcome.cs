namespace Clink.Tests;

/// <summary>
/// The result of executing a single test: its <see cref="State"/> plus the
/// accompanying <see cref="Text"/>.
/// </summary>
internal readonly record struct TestOutcome(TestState State, string Text);
