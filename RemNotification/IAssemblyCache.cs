using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RemNotification
{
    // constants definitions
    // from fusion.idl

    // Assembly info struct
    internal struct AssemblyInfo
    {
        /// <summary>
        /// The caller sets this to the struct size, e.g. Marshal.SizeOf(typeof(AssemblyInfo)),
        /// before QueryAssemblyInfo fills the rest.
        /// </summary>
        public int cbAssemblyInfo;      // size of this structure for future expansion
        public int assemblyFlags;
        /// <summary>
        /// 64-bit, to match the native 64-bit size field.
        /// </summary>
        public long assemblySizeInKB;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string currentAssemblyPath;
        /// <summary>
        /// Counts characters of the buffer behind currentAssemblyPath, not bytes.
        /// </summary>
        public int cchBuf;              // size of path buf.
    }

    // HRESULT is possibly returned by IAssemblyCache
    public enum AssemblyCacheUninstallDisposition
    {
        /// <summary>
        /// These numbers come back from native code; keep each member at its current value.
        /// </summary>
        Unknown = 0,
        Uninstalled,                // 1
        StillInUse,                 // 2
        AlreadyUninstalled,         // 3
        DeletePending,              // 4
        HasInstallReference,        // 5
        ReferenceNotFound,          // 6
    }

    /// <summary>
    /// Plain values 1 and 2, not bit flags, since there is no Flags attribute.
    /// </summary>
    public enum AssemblyCommitFlags
    {
        Default = 1,
        Force = 2,
    }


    // Fusion defined interfaces.
    // NOTE: COM interface definitions done directly from *.idl without formal
    // attempts at making interfaces .NET friendly.

    [ComImport, Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAssemblyCache
    {
        /// <summary>
        /// Declaration order is the vtable order; both Reserved methods only hold slots and must
        /// stay where they are.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int UninstallAssembly(
            int flags,
            [MarshalAs(UnmanagedType.LPWStr)] string assemblyName,
            IntPtr pvReserved,
            out AssemblyCacheUninstallDisposition disposition);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int QueryAssemblyInfo(
            int flags,
            [MarshalAs(UnmanagedType.LPWStr)] string assemblyName,
            ref AssemblyInfo assemblyInfo);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Reserved(
            int flags,
            IntPtr pvReserved,
            out Object ppAsmItem,
            [MarshalAs(UnmanagedType.LPWStr)] string assemblyName);

        // for internal use only
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Reserved(out Object ppAsmScavenger);
    }
}
