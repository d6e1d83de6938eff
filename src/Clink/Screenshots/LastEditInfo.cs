using Clink.Screenshots.Editing;

namespace Clink.Screenshots;

/// <summary>An edited document, the file it belongs to and that file's time in UTC.</summary>
internal sealed record LastEditInfo(DocumentState Document, string Path, DateTime FileTimeUtc);
