namespace Clink.Engine;

/// <summary>Why a share transcode failed, sorted so the copy can say what went wrong.</summary>
internal enum ShareTranscodeFailure { Failed, Unsupported, DecoderMissing, GpuLost, NoHardwareEncoder, DiskFull }
