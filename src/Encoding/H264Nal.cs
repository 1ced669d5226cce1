namespace SyriNia.Host.Encoding;

/// <summary>
/// Lectura mínima de unidades NAL H.264 en formato Annex B.
/// </summary>
internal static class H264Nal
{
    private const int TypeSps = 7;
    private const int TypeSliceNonIdr = 1;
    private const int TypeSliceIdr = 5;

    /// <summary>
    /// Recorre las unidades Annex B y se detiene al encontrar una imagen: SPS y
    /// PPS preceden siempre a los slices.
    /// </summary>
    public static bool ContainsSps(ReadOnlySpan<byte> accessUnit)
    {
        for (var i = 0; i + 3 < accessUnit.Length; i++)
        {
            if (accessUnit[i] != 0 || accessUnit[i + 1] != 0 || accessUnit[i + 2] != 1)
            {
                continue;
            }

            var type = accessUnit[i + 3] & 0x1f;
            if (type == TypeSps)
            {
                return true;
            }

            if (type is TypeSliceNonIdr or TypeSliceIdr)
            {
                return false;
            }

            i += 2; // salta el código de inicio ya leído
        }

        return false;
    }
}
