using System.Runtime.InteropServices;

namespace Obviro.Motor;

internal sealed partial class Parede
{
    // A classe COM que o Windows registra para a IDesktopWallpaper.
    [ComImport, Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD")]
    class DesktopWallpaperClass { }
}
