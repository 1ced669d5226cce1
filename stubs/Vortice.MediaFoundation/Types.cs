// Parte del sustituto de Vortice.MediaFoundation: enumeraciones, estructuras, claves y GUID que usa el encoder,
// con los valores de mfapi.h, mftransform.h, mfobjects.h y mferror.h.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>MFT_ENUM_FLAG.</summary>
[Flags]
public enum EnumFlag : uint
{
    /// <summary>
    /// Only three MFT_ENUM_FLAG values; the platform enum also has MFT_ENUM_FLAG_ASYNCMFT,
    /// FIELDOFUSE, LOCALMFT, TRANSCODE_ONLY and ALL.
    /// </summary>
    SyncronousMft = 0x1,
    Hardware = 0x4,
    SortAndFilter = 0x40,
}

/// <summary>MFT_MESSAGE_TYPE.</summary>
public enum TMessageType : uint
{
    /// <summary>
    /// Only three message types; MFT_MESSAGE_TYPE also has flush, drain, end-of-stream and other
    /// commands that this stub cannot name.
    /// </summary>
    SetD3DManager = 0x2,
    NotifyBeginStreaming = 0x10000000,
    NotifyStartOfStream = 0x10000003,
}

/// <summary>_MFT_PROCESS_OUTPUT_FLAGS.</summary>
public enum ProcessOutputFlags : uint
{
    /// <summary>
    /// Only None; MFT_PROCESS_OUTPUT_DISCARD_WHEN_NO_BUFFER is not declared here.
    /// </summary>
    None = 0,
}

/// <summary>MediaEventType.</summary>
public enum MediaEventTypes : uint
{
    Error = 1,
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
}

/// <summary>MFT_REGISTER_TYPE_INFO.</summary>
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER, con los punteros ya envueltos.</summary>
public struct OutputDataBuffer
{
    public uint StreamID;
    public IMFSample? Sample;
    public uint Status;
    public ComObject? Events;
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
}

public static class TransformAttributeKeys
{
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    public static readonly Guid D3D11Aware = new("206b4fc8-fcf9-4c51-afe3-9764369e33a0");
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
}

public static class SinkWriterAttributeKeys
{
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid YuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    public static readonly Guid VideoNominalRange = new("c21b8ee5-b956-4071-8daf-325edf5cab11");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
}

public static class SampleAttributeKeys
{
    public static readonly Guid CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
}

public static class ResultCode
{
    /// <summary>MF_E_TRANSFORM_NEED_MORE_INPUT.</summary>
    public static readonly Result TransformNeedMoreInput = new(0xC00D6D72);

    /// <summary>MF_E_TRANSFORM_STREAM_CHANGE.</summary>
    public static readonly Result TransformStreamChange = new(0xC00D6D61);
}
