using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Clink.Services;

/// <summary>How this copy of Clink is running its .NET runtime.</summary>
internal enum Packaging {
    SelfContained, // the runtime ships inside the Clink folder
    Framework,     // it uses the .NET runtime already installed on the machine
}

/// <summary>
/// The verdict on how this copy runs its runtime, taken from what the runtime reports and checked against what the build
/// declares in its assembly metadata.
///
/// <para>A copy that disagrees with its own declaration is answered as <c>SelfContained</c>, with the disagreement on the
/// decision.</para>
/// </summary>
internal static class PackagingInfo {
    internal const string MetadataKey = "Packaging";

    internal static PackagingDecision Decide(string? coreLibLocation, string? fxDepsFile, string? buildLabel) {
        // An empty or missing deps file or core library location reads as bundled; both must be
        // present for Framework.
        var runtimeSays = string.IsNullOrEmpty(fxDepsFile) || string.IsNullOrEmpty(coreLibLocation)
            ? Packaging.SelfContained
            : Packaging.Framework;
        // The label must match an enum name exactly after trimming, case and all; any other label,
        // or none, declares nothing and cannot cause a disagreement.
        var declared = string.Equals(buildLabel?.Trim(), nameof(Packaging.Framework), System.StringComparison.Ordinal) ? Packaging.Framework
            : string.Equals(buildLabel?.Trim(), nameof(Packaging.SelfContained), System.StringComparison.Ordinal) ? Packaging.SelfContained
            : (Packaging?)null;
        // On disagreement the answer is SelfContained whichever side said Framework, while
        // RuntimeSays keeps what the runtime reported.
        return declared is { } d && d != runtimeSays
            ? new PackagingDecision(
                Packaging.SelfContained, runtimeSays, buildLabel,
                $"the build says {d} but the runtime looks {runtimeSays}; treating this copy as SelfContained")
            : new PackagingDecision(runtimeSays, runtimeSays, buildLabel, null);
    }

    /// <summary>The two signals the verdict rests on: where the core library was loaded from, and the framework deps file.</summary>
    internal static (string? CoreLibLocation, string? FxDepsFile) RuntimeSignals() {
        string? location = null;
        // Location can throw or come back empty when the core library is bundled into a single
        // file; either way it then counts as bundled.
        try { location = typeof(object).Assembly.Location; } catch { }
        return (location, AppContext.GetData("FX_DEPS_FILE") as string);
    }

    internal static PackagingDecision Current => s_current.Value;
    /// <summary>
    /// Computed once per process on first use; later changes to the assembly or environment are not
    /// seen.
    /// </summary>
    private static readonly System.Lazy<PackagingDecision> s_current = new(() => {
        var (location, fxDeps) = RuntimeSignals();
        string? label = null;
        try {
            // GetEntryAssembly() can be null under some hosts; this assembly is the fallback.
            label = (Assembly.GetEntryAssembly() ?? typeof(PackagingInfo).Assembly)
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == MetadataKey)?.Value;
        } catch { }
        // A failure reading the metadata leaves the label null, so the verdict rests on the
        // runtime signals alone.
        return Decide(location, fxDeps, label);
    });
}

/// <summary>
/// <c>--packaging-check</c>: prints the packaging verdict as one line and answers with an exit code, without starting the GUI.
/// </summary>
internal static class PackagingCheck {
    internal const string Verb = "--packaging-check";

    /// <summary>
    /// The exit codes are the contract with scripts; changing a value breaks callers that test for
    /// it.
    /// </summary>
    internal const int ExitDisagreement = 1;  // the copy contradicts its own declaration
    internal const int ExitUnexpected = 2;    // the verdict is not what the caller said it should be
    internal const int ExitFailed = 5;
    /// <summary>
    /// 64 is the conventional usage-error code from sysexits.
    /// </summary>
    internal const int ExitBadArgument = 64;

    /// <summary>The checkable one-liner.</summary>
    internal static int Evaluate(
        PackagingDecision d, string? coreLibLocation, string? fxDepsFile, string runtimeVersion,
        string runtimeDir, string? expected, out string line) {
        // The key=value pairs are space separated and fx_dir is quoted because the path may hold
        // spaces.
        var says = $"packaging={d.Packaging} build={d.BuildLabel ?? "none"} runtime={d.RuntimeSays}"
            + $" corelib={(string.IsNullOrEmpty(coreLibLocation) ? "bundled" : "on-disk")} fx_deps={(string.IsNullOrEmpty(fxDepsFile) ? "absent" : "present")}"
            + $" fx_version={runtimeVersion} fx_dir=\"{runtimeDir ?? ""}\"";
        if (expected != null) {
            var name = expected.Trim();
            // The name check rejects numeric strings such as "1" that TryParse would otherwise
            // accept as enum values.
            if (!System.Enum.GetNames<Packaging>().Any(n => n.Equals(name, System.StringComparison.OrdinalIgnoreCase))
                || !System.Enum.TryParse(name, true, out Packaging want)) {
                line = $"{says} result=bad-argument (expected must be {nameof(Packaging.SelfContained)} or {nameof(Packaging.Framework)}, got '{expected}')";
                return ExitBadArgument;
            }
            // A disagreement outranks a matching expectation, so "Framework" expected against a
            // disagreeing copy still exits 1, not 0.
            if (d.Disagreement is { } b) {
                line = $"{says} result=disagreement ({b})";
                return ExitDisagreement;
            }
            if (want != d.Packaging) {
                line = $"{says} result=unexpected (wanted {want})";
                return ExitUnexpected;
            }
        } else if (d.Disagreement is { } alone) {
            line = $"{says} result=disagreement ({alone})";
            return ExitDisagreement;
        }
        line = $"{says} result=ok";
        return 0;
    }

    internal static int Run(string[] args) {
        var (location, fxDeps) = PackagingInfo.RuntimeSignals();
        var version = System.Environment.Version.ToString();
        var dir = "";
        try { dir = Path.GetDirectoryName(location) ?? ""; } catch { }
        // args[0] is the verb itself; the optional second argument is the expected packaging.
        var code = Evaluate(PackagingInfo.Current, location, fxDeps, version, dir, args.Length > 1 ? args[1] : null, out var line);
        System.Console.WriteLine(line);
        return code;
    }
}
