/*
 * Groups what rendering needs into one object; the caller supplies only the image collector.
 */
namespace NoteMark.Engine
{
    /// <summary>Per-render state: theme, diagram renderer and image collector.</summary>
    public sealed class RenderCtx
    {
        public ThemeConfig Theme;
        public DiagramRenderer Diagrams;
        public ImageCollector Images;

        /// <summary>
        /// Each call loads the default theme and builds a new diagram renderer rather than sharing
        /// one between renders.
        /// </summary>
        public static RenderCtx Create(ImageCollector images)
        {
            return new RenderCtx
            {
                Theme = ThemeConfig.LoadDefault(),
                Diagrams = new DiagramRenderer(),
                Images = images,
            };
        }
    }
}
