namespace Windows.Win32;

/// <summary>
/// Each implementing COM struct supplies the function table for its own type.
/// </summary>
internal interface IVTable<TComInterface, TVTable> : IVTable
    where TComInterface : unmanaged, IVTable<TComInterface, TVTable>
    where TVTable : unmanaged
{
    /// <summary>
    /// Static abstract, so each implementing type writes its own entries into the given table.
    /// </summary>
    private protected static abstract unsafe void PopulateVTable(TVTable* vtable);
}

/// <summary>
/// Non-generic base of <see cref="IVTable{TComInterface, TVTable}"/>, so a COM struct can be named as
/// one that carries its own function table without naming the table type.
/// </summary>
internal interface IVTable
{
}
