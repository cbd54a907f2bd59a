using System.Runtime.InteropServices;

namespace CydaVan
{
    internal static partial class SelfInstaller
    {
        /// <summary>The Windows shell's link object (CLSID_ShellLink), behind IShellLinkW and IPersistFile.</summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }
    }
}
