using Vortice.Direct3D11;
using Vortice.DXGI;
using SharpGen.Runtime;
using ResultCode = Vortice.DXGI.ResultCode;

namespace SyriNia.Host.Capture;

/// <summary>
/// Desktop Duplication API sobre un output concreto. La textura adquirida
/// pertenece a DXGI hasta liberar el fotograma, así que se copia siempre antes
/// de liberarla.
/// </summary>
internal sealed class DesktopDuplicator : IDisposable
{
    private readonly Gpu _gpu;
    private readonly IDXGIOutput1 _output;
    private IDXGIOutputDuplication? _duplication;

    public MonitorInfo Monitor { get; }

    /// <summary>Textura BGRA con el último fotograma.</summary>
    public ID3D11Texture2D Frame { get; }

    public uint Width { get; }

    public uint Height { get; }

    /// <summary>
    /// Stays false until the first real image is copied; before that, Frame holds no captured
    /// content.
    /// </summary>
    public bool HasFrame { get; private set; }

    /// <summary>
    /// The rotation check must come before the texture is created, because Frame is sized from the
    /// swapped Width and Height.
    /// </summary>
    public DesktopDuplicator(Gpu gpu, MonitorInfo monitor)
    {
        _gpu = gpu;
        Monitor = monitor;
        _output = gpu.OpenOutput(monitor.Output);

        // La imagen duplicada llega sin rotar: en vertical (90/270°) ancho y
        // alto van al revés que en el escritorio.
        var rotated = _output.Description.Rotation is ModeRotation.Rotate90 or ModeRotation.Rotate270;
        Width = (uint)(rotated ? monitor.Bounds.Height : monitor.Bounds.Width);
        Height = (uint)(rotated ? monitor.Bounds.Width : monitor.Bounds.Height);

        Frame = gpu.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = Width,
            Height = Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget
        });

        _duplication = _output.DuplicateOutput(gpu.Device);
    }

    /// <summary>
    /// Espera un fotograma desde el último ciclo. Devuelve false si no llegó
    /// ninguno en <paramref name="timeoutMs"/> (el caso habitual con la pantalla
    /// parada). Lanza <see cref="DesktopChangedException"/> si cambió la
    /// resolución.
    /// </summary>
    public bool TryAcquire(uint timeoutMs)
    {
        // After AccessLost, _duplication is null and is rebuilt here on the next call; while that
        // keeps failing, each call returns false after a short sleep.
        if (_duplication is null && !TryRecreate())
        {
            return false;
        }

        var result = _duplication!.AcquireNextFrame(timeoutMs, out var info, out var resource);

        if (result == ResultCode.WaitTimeout)
        {
            return false;
        }

        if (result == ResultCode.AccessLost)
        {
            // Nothing was acquired, so ReleaseFrame must not run; this is why this check sits
            // before the try.
            _duplication.Dispose();
            _duplication = null;
            return false;
        }

        // Any other failure throws here, outside the try, so ReleaseFrame only runs after a
        // successful acquire.
        result.CheckError();

        try
        {
            // LastPresentTime es 0 cuando solo cambió el puntero: no hay imagen
            // nueva que copiar.
            if (info.LastPresentTime == 0)
            {
                return false;
            }

            using var texture = resource!.QueryInterface<ID3D11Texture2D>();

            var desc = texture.Description;
            if (desc.Width != Width || desc.Height != Height)
            {
                // Cambió la resolución: el llamante debe reconstruir el
                // duplicador con la geometría nueva.
                throw new DesktopChangedException();
            }

            // CopyResource needs matching sizes, which the check above guarantees; when false is
            // returned, Frame keeps the previous image.
            _gpu.Context.CopyResource(Frame, texture);
            HasFrame = true;
            return true;
        }
        finally
        {
            // The frame is released on every path, including pointer-only updates and the
            // resolution exception, because the next AcquireNextFrame needs it released.
            resource?.Dispose();
            _duplication.ReleaseFrame();
        }
    }

    private bool TryRecreate()
    {
        try
        {
            _duplication = _output.DuplicateOutput(_gpu.Device);
            return true;
        }
        catch (SharpGenException)
        {
            // Suele ser transitorio (secure desktop, cambio de modo); se vuelve
            // a intentar en el siguiente ciclo.
            Thread.Sleep(100);
            return false;
        }
    }

    public void Dispose()
    {
        _duplication?.Dispose();
        _output.Dispose();
        Frame.Dispose();
    }
}

internal sealed class DesktopChangedException : Exception
{
    public DesktopChangedException()
        : base("La resolución de la pantalla cambió.")
    {
    }
}
