/*
 * The program's resources (Resources.resx beside this file): the tray icon used by DocIndexerForm.
 */
using System.Resources;

namespace Lanrara.ai.SemanticSearch.Properties
{
    internal static class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager =>
            resourceMan ??= new ResourceManager("Lanrara.ai.SemanticSearch.Properties.Resources", typeof(Resources).Assembly);

        internal static Icon Spirograph16x16 => (Icon)ResourceManager.GetObject("Spirograph16x16");
    }
}
