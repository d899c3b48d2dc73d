using System;

namespace ArmCross.Utils.CacheController
{
    public static class DllImporter
    {
        /// <summary>
        /// Picks the import singleton for the running OS and its bitness; callers must handle a
        /// null result, which 32-bit Unix produces.
        /// </summary>
        public static Interfaces.IDllImport ImportDll()
        {
            // Stays null unless a branch assigns it, so the only null return is the 32-bit Unix
            // case.
            Interfaces.IDllImport dll = null;
            var pId = Environment.OSVersion.Platform;
            // Bitness is read from the operating system, not from the current process.
            var x64 = Environment.Is64BitOperatingSystem;

            switch (pId)
            {
                case PlatformID.Win32NT:
                    if (x64)
                    {
                        dll = Win64.GetInstance();
                    }
                    else
                    {
                        dll = Win86.GetInstance();
                    }
                    break;
                case PlatformID.Unix:
                    if (x64)
                    {
                        dll = Linux64.GetInstance();
                    }
                    else
                    {
                        // Linux32 is not exist
                    }
                    break;
                default:
                    // Any platform other than Windows NT or Unix throws instead of returning null.
                    throw new PlatformNotSupportedException($"Unsupported OS: {pId}");
            }
            return dll;
        }
    }
}
