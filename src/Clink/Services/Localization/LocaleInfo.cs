namespace Clink.Services.Localization;

/// <summary>One supported locale: its tag, its name in its own language, direction, and .NET culture.</summary>
internal readonly record struct LocaleInfo(string Code, string NativeName, bool Rtl, string Culture);
