using System.Drawing;

namespace RenneTor.Properties
{
    /// <summary>
    /// The project's images; blank placeholders, as no art was shipped.
    /// </summary>
    public static class Resources
    {
        public static readonly Image Default_16 = new Bitmap(16, 16);
        public static readonly Image Default_32 = new Bitmap(32, 32);
    }
}
