// Stand-in for the Nez framework (Batcher): a SpriteBatch with the draws the game calls.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nez;

public class Batcher : IDisposable
{
    private readonly SpriteBatch _batch;
    private BlendState _blend;
    private SamplerState _sampler;
    private DepthStencilState _depth;
    private RasterizerState _rasterizer;
    private Matrix _transform;

    public Batcher(GraphicsDevice device) => _batch = new SpriteBatch(device);

    public void Begin(BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState) =>
        Begin(blendState, samplerState, depthStencilState, rasterizerState, Matrix.Identity);

    internal void Begin(BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Matrix transform)
    {
        (_blend, _sampler, _depth, _rasterizer, _transform) = (blendState, samplerState, depthStencilState, rasterizerState, transform);
        // Draws go through MonoGame's SpriteBatch, deferred and with no effect, whereas Nez's own
        // Batcher batches its vertices itself.
        _batch.Begin(SpriteSortMode.Deferred, _blend, _sampler, _depth, _rasterizer, null, _transform);
    }

    public void End() => _batch.End();

    /// <summary>Submits the queued draws now and keeps the batch open with the same settings.</summary>
    public void FlushBatch()
    {
        _batch.End();
        _batch.Begin(SpriteSortMode.Deferred, _blend, _sampler, _depth, _rasterizer, null, _transform);
    }

    public void Draw(Texture2D texture, Vector2 position, Color color) => _batch.Draw(texture, position, color);

    public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color) => _batch.Draw(texture, destinationRectangle, color);

    public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color) =>
        _batch.Draw(texture, position, sourceRectangle, color);

    public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation,
        Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth) =>
        _batch.Draw(texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);

    public void Dispose() => _batch.Dispose();
}
