using Clink.Native;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;

namespace Clink.Services;

internal static partial class Capabilities
{
    /// <summary>
    /// The friendly name of the first hardware encoder Media Foundation lists for
    /// <paramref name="subtype"/>, on the adapter with <paramref name="adapter"/> when one is
    /// given (MFTEnum2 with MFT_ENUM_ADAPTER_LUID), or null when there is none.
    /// </summary>
    private static unsafe string? FirstHardwareEncoder(Guid subtype, LUID? adapter)
    {
        var output = new MFT_REGISTER_TYPE_INFO { guidMajorType = PInvoke.MFMediaType_Video, guidSubtype = subtype };
        IMFAttributes* attributes = null;
        IMFActivate** list = null;
        uint count = 0;
        try
        {
            if (adapter is { } luid)
            {
                ComUtil.Check(PInvoke.MFCreateAttributes(&attributes, 1), "MFCreateAttributes");
                var key = PInvoke.MFT_ENUM_ADAPTER_LUID;
                ComUtil.Check(attributes->SetBlob(&key, (byte*)&luid, (uint)sizeof(LUID)), "SetBlob(MFT_ENUM_ADAPTER_LUID)");
            }
            ComUtil.Check(PInvoke.MFTEnum2Native(PInvoke.MFT_CATEGORY_VIDEO_ENCODER,
                (uint)(MFT_ENUM_FLAG.MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG.MFT_ENUM_FLAG_SORTANDFILTER),
                null, &output, attributes, &list, &count), "MFTEnum2");
            if (count == 0) return null;
            var nameKey = PInvoke.MFT_FRIENDLY_NAME_Attribute;
            PWSTR name;
            uint length;
            if (((IMFAttributes*)list[0])->GetAllocatedString(&nameKey, &name, &length).Failed) return "hardware encoder";
            string text = name.ToString();
            PInvoke.CoTaskMemFree(name.Value);
            return text;
        }
        finally
        {
            for (uint i = 0; i < count; i++) list[i]->Release();
            if (list != null) PInvoke.CoTaskMemFree(list);
            if (attributes != null) attributes->Release();
        }
    }
}
