/*
 * Shared render-layer numbers for drawing; with Nez, lower numbers are drawn in front, so the
 * background at 1000 sits furthest back and the virtual cursor at -9999 stays on top.
 */
namespace KingsValley.Engine;

public static class RenderLayers
{
    public const int Background    = 1000;
    public const int BackDecor     = 900;
    public const int Tile          = 100;
    public const int TileOverlay   = 90;
    public const int Enemy         = 40;
    public const int Player        = 30;
    public const int Projectile    = 20;
    public const int Effect        = 10;
    public const int Hud           = 0;
    public const int ScreenFx      = -50;
    public const int SystemMenu    = -200;
    public const int VirtualCursor = -9999;
}
