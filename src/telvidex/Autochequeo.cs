using System;

namespace telvidex
{
    /// <summary>
    /// Self-check of the environment the library runs in.
    /// </summary>
    public class Autochequeo
    {
        /// <summary>
        /// Describes the operating system and whether the process is 64-bit.
        /// </summary>
        public string ComprobarSO()
        {
            return string.Format("{0} ({1})", Environment.OSVersion, Environment.Is64BitProcess ? "64 bits" : "32 bits");
        }
    }
}
