using System.Runtime.InteropServices;

namespace DorriRo.Interop
{
    /// <summary>
    /// Lanmeza Shield: обёртка над нативной библиотекой lanmeza_shield (lanmeza_shield.dll рядом с
    /// exe, liblanmeza_shield.so на Linux), которая решает, блокировать ли запрос.
    /// </summary>
    public class LanmezaShield
    {
        private const string LibraryName = "lanmeza_shield";

        /// <summary>
        /// False when the native library cannot be loaded. The library is then never called.
        /// </summary>
        public bool IsAvailable { get; } =
            NativeLibrary.TryLoad(LibraryName, typeof(LanmezaShield).Assembly, null, out _);

        /// <summary>
        /// True when the request URL's host is a known ad or tracker domain or one of its
        /// subdomains.
        /// </summary>
        public bool ShouldBlock(string url) => IsAvailable && lanmeza_should_block(url) != 0;

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int lanmeza_should_block([MarshalAs(UnmanagedType.LPUTF8Str)] string url);
    }
}
