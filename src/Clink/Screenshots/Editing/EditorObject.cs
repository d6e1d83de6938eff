namespace Clink.Screenshots.Editing;

/// <summary>
/// Base of the objects placed on the editor's picture; <see cref="Id"/> identifies an object across document states.
/// </summary>
internal abstract record EditorObject(int Id);
