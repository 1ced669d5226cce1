using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace SyriNia.Host.Encoding;

/// <summary>
/// Ajustes del encoder por la interfaz ICodecAPI del MFT. No todos los encoders
/// aceptan todas las propiedades, así que un ajuste rechazado se informa, no se
/// lanza.
/// </summary>
internal sealed unsafe class CodecApi : ComObject
{
    public static readonly Guid LowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid RateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid MeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid BPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");

    private static readonly Guid InterfaceId = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    private const int SetValueSlot = 9;
    private const ushort VtBool = 11;
    private const ushort VtUI4 = 19;

    private CodecApi(nint pointer)
        : base(pointer)
    {
    }

    /// <summary>El ICodecAPI del MFT, o null si no lo tiene.</summary>
    public static CodecApi? TryCreate(nint mft)
        => Marshal.QueryInterface(mft, InterfaceId, out var pointer) >= 0 ? new CodecApi(pointer) : null;

    public bool TrySet(Guid api, uint value) => SetValue(api, VtUI4, value);

    // VARIANT_TRUE es -1 en un VARIANT_BOOL de 16 bits.
    public bool TrySet(Guid api, bool value) => SetValue(api, VtBool, value ? 0xFFFFu : 0u);

    private bool SetValue(Guid api, ushort type, uint value)
    {
        // VARIANT: el tipo en los dos primeros bytes y el valor a partir del octavo.
        var variant = stackalloc ulong[3];
        *(ushort*)variant = type;
        variant[1] = value;
        return ((delegate* unmanaged<nint, Guid*, ulong*, int>)this[SetValueSlot])(NativePointer, &api, variant) >= 0;
    }
}
