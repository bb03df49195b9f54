using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace Gartetix.Core.Capture;

/// <summary>
/// NV12 textures the encoder's video processor writes into, reused frame after frame so no texture
/// is created per frame. At most <c>capacity</c> exist; when all are out, AcquireTexture returns
/// null and the encoder drops that frame instead of growing GPU memory.
/// </summary>
public sealed class NV12TexturePool : IDisposable
{
    private readonly object _lock = new();
    private readonly Device _device;
    private readonly Texture2DDescription _description;
    private readonly int _capacity;
    private readonly List<Texture2D> _all = [];
    private readonly Stack<Texture2D> _free = new();
    private bool _disposed;

    public NV12TexturePool(Device device, int width, int height, int capacity)
    {
        _device = device;
        _capacity = Math.Max(1, capacity);
        _description = new Texture2DDescription
        {
            Width = width,
            Height = height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            // The video processor needs an output view on it, which takes a render-target binding.
            BindFlags = BindFlags.RenderTarget,
            CpuAccessFlags = CpuAccessFlags.None,
            OptionFlags = ResourceOptionFlags.None
        };
    }

    public Texture2D? AcquireTexture()
    {
        lock (_lock)
        {
            if (_disposed)
                return null;
            if (_free.Count > 0)
                return _free.Pop();
            if (_all.Count >= _capacity)
                return null;

            // Textures are made on first need, so a short recording never allocates the full pool.
            var texture = new Texture2D(_device, _description);
            _all.Add(texture);
            return texture;
        }
    }

    public void ReleaseTexture(Texture2D texture)
    {
        lock (_lock)
        {
            // A texture from elsewhere, or one handed back twice, must not enter the free list.
            if (!_disposed && _all.Contains(texture) && !_free.Contains(texture))
                _free.Push(texture);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            _disposed = true;
            foreach (var texture in _all)
                texture.Dispose();
            _all.Clear();
            _free.Clear();
        }
    }
}
