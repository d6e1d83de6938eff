using Clink.Screenshots.Editing;

namespace Clink.UI.Screenshots;

/// <summary>Native GDI bytes split by screenshot data domain.</summary>
internal readonly record struct EditorMemory(ComposerMemory Display, long Planes, long Exported, long ExportTransient, long Bases, long Bitmap, long Inserted) {
  /// <summary>Sum of all counted bytes except the transient export bytes.</summary>
  public long Total => Display.Pictures + Display.Caches + Planes + Exported + Bases + Bitmap + Inserted;
}
