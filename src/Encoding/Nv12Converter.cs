/*
 * Converts the given input texture to NV12 at the requested size with the D3D11 video processor,
 * writing into a ring of four output textures. The constructor builds the video interfaces, one
 * input view over the fixed input texture, and one output view per pool texture, then sets the
 * colour spaces. Each Convert call blits whatever the input texture currently holds into the next
 * slot and returns that texture. A returned texture is overwritten again four calls later.
 */
using SyriNia.Host.Capture;
using Vortice.Direct3D11;
using Vortice.DXGI;
using SharpGen.Runtime;

namespace SyriNia.Host.Encoding;

/// <summary>
/// BGRA → NV12 por el video processor de D3D11, reescalando en el mismo paso.
///
/// Las salidas rotan en un pool de texturas, de modo que el encoder puede
/// retener una muestra mientras se convierte el fotograma siguiente.
/// </summary>
internal sealed class Nv12Converter : IDisposable
{
    private const int PoolSize = 4;

    private readonly ID3D11VideoDevice _videoDevice;
    private readonly ID3D11VideoContext _videoContext;
    private readonly ID3D11VideoProcessorEnumerator _enumerator;
    private readonly ID3D11VideoProcessor _processor;
    private readonly ID3D11VideoProcessorInputView _inputView;
    private readonly ID3D11Texture2D[] _outputs = new ID3D11Texture2D[PoolSize];
    private readonly ID3D11VideoProcessorOutputView[] _outputViews = new ID3D11VideoProcessorOutputView[PoolSize];
    /// <summary>
    /// Pool slot used by the next Convert call; it cycles through 0 to 3.
    /// </summary>
    private int _next;

    public Nv12Converter(Gpu gpu, ID3D11Texture2D input, uint width, uint height)
    {
        // QueryInterface hands back new references, which is why Dispose releases both of them.
        _videoDevice = gpu.Device.QueryInterface<ID3D11VideoDevice>();
        _videoContext = gpu.Context.QueryInterface<ID3D11VideoContext>();

        var inputDesc = input.Description;

        // The input size comes from the input texture and the output size from width and height,
        // so any difference between them is scaled in the same blit.
        _enumerator = _videoDevice.CreateVideoProcessorEnumerator(new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational(60, 1),
            InputWidth = inputDesc.Width,
            InputHeight = inputDesc.Height,
            OutputFrameRate = new Rational(60, 1),
            OutputWidth = width,
            OutputHeight = height,
            Usage = VideoUsage.OptimalSpeed
        });

        _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);

        _inputView = _videoDevice.CreateVideoProcessorInputView(
            input, _enumerator, new VideoProcessorInputViewDescription
            {
                ViewDimension = VideoProcessorInputViewDimension.Texture2D
            });

        for (var i = 0; i < PoolSize; i++)
        {
            // Each output texture is bound as a render target because the processor writes into it
            // through an output view.
            _outputs[i] = gpu.Device.CreateTexture2D(new Texture2DDescription
            {
                Width = width,
                Height = height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget
            });

            _outputViews[i] = _videoDevice.CreateVideoProcessorOutputView(
                _outputs[i], _enumerator,
                new VideoProcessorOutputViewDescription { ViewDimension = VideoProcessorOutputViewDimension.Texture2D });
        }

        _videoContext.VideoProcessorSetStreamFrameFormat(_processor, 0, VideoFrameFormat.Progressive);
        // RGB_Range 0 marks the input as full-range RGB.
        _videoContext.VideoProcessorSetStreamColorSpace(_processor, 0, new VideoProcessorColorSpace { RGB_Range = 0 });
        // YCbCr_Matrix 1 selects BT.709, and Nominal_Range 1 selects the 16–235 studio range for
        // the output.
        _videoContext.VideoProcessorSetOutputColorSpace(_processor, new VideoProcessorColorSpace { YCbCr_Matrix = 1, Nominal_Range = 1 });
    }

    /// <summary>
    /// Convierte la textura de entrada en la siguiente textura del pool y la
    /// devuelve.
    /// </summary>
    public ID3D11Texture2D Convert()
    {
        var index = _next;
        // For example, if _next is 3, slot 3 is used and _next wraps to 0. The index advances
        // before the blit, so a failing blit still moves on to the next slot.
        _next = (_next + 1) % PoolSize;

        var stream = new VideoProcessorStream
        {
            Enable = true,
            InputSurface = _inputView
        };

        // A single stream renders into output frame 0. CheckError throws if the blit returns a
        // failure code.
        _videoContext.VideoProcessorBlt(_processor, _outputViews[index], 0, 1, [stream]).CheckError();
        return _outputs[index];
    }

    public void Dispose()
    {
        // Each output view is released before the texture it refers to.
        for (var i = 0; i < PoolSize; i++)
        {
            _outputViews[i].Dispose();
            _outputs[i].Dispose();
        }

        _inputView.Dispose();
        _processor.Dispose();
        _enumerator.Dispose();
        _videoContext.Dispose();
        _videoDevice.Dispose();
    }
}
