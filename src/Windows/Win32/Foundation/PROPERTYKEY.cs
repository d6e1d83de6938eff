namespace Windows.Win32.Foundation;

/// <summary>Names one property (wtypes.h): a format id and a property id within it, such as PKEY_Device_FriendlyName.</summary>
internal partial struct PROPERTYKEY
{
    internal Guid fmtid;
    internal uint pid;
}
