namespace Windows.Win32;

/// <summary>
/// Marks a COM struct that carries its interface ID (its <c>IID_Guid</c> field and <c>[Guid]</c>
/// attribute), so it can be asked for through QueryInterface.
/// </summary>
internal interface IComIID
{
}
