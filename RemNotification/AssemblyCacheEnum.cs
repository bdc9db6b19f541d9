using System;
using System.Runtime;
using System.Text;
using System.Runtime.InteropServices;

namespace RemNotification
{


    // imports from fusion.dll
    internal class Utils
    {
        /// <summary>
        /// DllImport keeps the native signature, so the HRESULT comes back as an int instead of
        /// being thrown; callers test for negative values.
        /// </summary>
        [DllImport("fusion.dll")]
        internal static extern int CreateAssemblyEnum(
            out IAssemblyEnum ppEnum
            , IntPtr pUnkReserved
            , IAssemblyName pName
            , AssemblyCacheFlags flags
            , IntPtr pvReserved
            );

        [DllImport("fusion.dll")]
        [PreserveSig]
        internal static extern int CreateAssemblyNameObject(
            out IAssemblyName ppAssemblyNameObj
            , [MarshalAs(UnmanagedType.LPWStr)] string szAssemblyName
            , CreateAssemblyNameObjectFlags flags
            , IntPtr pvReserved
            );

        [DllImport("fusion.dll")]
        [PreserveSig]
        internal static extern int CreateAssemblyCache(
            out IAssemblyCache ppAsmCache
            , int reserved
            );

    }

    [Flags]
    internal enum AssemblyCacheFlags
    {
        /// <summary>
        /// Passed to CreateAssemblyEnum to limit enumeration to the global assembly cache; the
        /// Flags attribute lets values be combined.
        /// </summary>
        GAC = 0x2, // Are we in the GAC?
    }

    /// <summary>
    /// AssemblyCacheEnum uses the function
    ///     [DllImport("fusion.dll")]
    ///     internal static extern int CreateAssemblyEnum(out IAssemblyEnum ppEnum, IAssemblyName pName, int flags, int reserved);
    /// from fusion.dll to enumerate the assemblies in the global assembly cache.
    /// </summary>
    [ComVisible(false)]
    public class AssemblyCacheEnum
    {


        /// <summary>
        /// Create an enumerator for all the assemblies matching the input.
        /// </summary>
        /// <param name="assemblyName">The assembly to match, or null to match all.</param>
        public AssemblyCacheEnum(string assemblyName)
        {
            // Stays null when assemblyName is null, and a null name object leaves the enumeration
            // unfiltered.
            IAssemblyName fusionAsmName = null;
            int hr = 0;

            // create fusion's assembly-name object to pass to CreateAssemblyEnum
            if (assemblyName != null)
            {
                // Parses the text as a display name, so a partial name such as "System.Xml"
                // matches every version, culture and key of that assembly.
                hr = Utils.CreateAssemblyNameObject(out fusionAsmName, assemblyName, CreateAssemblyNameObjectFlags.CANOF_PARSE_DISPLAY_NAME
                    , IntPtr.Zero);
                // Only failure codes throw; S_FALSE and other success codes fall through.
                if (hr < 0)
                    Marshal.ThrowExceptionForHR(hr);
            }


            // Create the other enumerator (Fusion's)..
            hr = Utils.CreateAssemblyEnum(out m_AssemblyEnum, IntPtr.Zero, fusionAsmName
                   , AssemblyCacheFlags.GAC, IntPtr.Zero);
                         
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
            // no assembly matches: fusion returns S_FALSE and no enumerator
            done = (m_AssemblyEnum == null);

        }
        /// <summary>
        /// return full name of next assembly
        /// </summary>
        /// <returns></returns>
        public string GetNextAssembly()
        {
            int hr = 0;
            IAssemblyName fusionAsmName = null;


            // Also covers a null m_AssemblyEnum, so the enumerator is never called once done is
            // set.
            if (done)
                return null;

            // fusion enumerator...
            hr = m_AssemblyEnum.GetNextAssembly(IntPtr.Zero, out fusionAsmName, 0);
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
            // A success code with a null name marks the end of the cache.
            if (fusionAsmName != null)
                return GetFullName(fusionAsmName);

            done = true;
            return null;
        }
        // Build a full assembly name string from the fusion AssemblyName COM object
        string GetFullName(IAssemblyName fusionAsmName)
        {
            StringBuilder sbFullName = new StringBuilder(1024);

            int hr = 0;
            // Capacity in characters, including the terminator; the call may update it, and any
            // failure HRESULT is thrown rather than returned.
            int bufsz = 1024;

            hr = fusionAsmName.GetDisplayName(sbFullName, ref bufsz, (int)AssemblyNameDisplayFlags.ALL);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            return sbFullName.ToString();

        }



        IAssemblyEnum m_AssemblyEnum = null;
        private bool done;

    }

}
