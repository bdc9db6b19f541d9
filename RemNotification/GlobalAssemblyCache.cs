/*
 * Declares the fusion flag enums and the COM interfaces for assembly names and for enumerating the
 * global assembly cache, which the P/Invoke calls in Utils return and AssemblyCacheEnum uses.
 * Every method keeps PreserveSig, so each returns its raw HRESULT and callers must test for
 * negative values themselves instead of catching exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RemNotification
{
     /// <summary>
     /// Bit flags choosing which parts GetDisplayName appends after the simple name; they are ORed
     /// together.
     /// </summary>
     [Flags]
    internal enum AssemblyNameDisplayFlags
    {
        VERSION = 0x00000001,
        CULTURE = 0x00000002,
        PUBLIC_KEY_TOKEN = 0x00000004,
        PROCESSORARCHITECTURE = 0x00000020,
        RETARGETABLE = 0x00000080,
        /// <summary>
        /// ALL combines the five values above: 0x1 | 0x2 | 0x4 | 0x20 | 0x80 = 0xA7, which
        /// GetFullName passes cast to int.
        /// </summary>
        ALL = VERSION | CULTURE | PUBLIC_KEY_TOKEN | PROCESSORARCHITECTURE | RETARGETABLE
    }
    internal enum CreateAssemblyNameObjectFlags
    {
        CANOF_DEFAULT = 0x00000000,
        CANOF_PARSE_DISPLAY_NAME = 0x00000001,
    }

    //
    // Interop import definitions
    //
    [ComImport]
    [Guid("21b8916c-f28e-11d2-a473-00c04f8ef448")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAssemblyEnum
    {
        /// <summary>
        /// Hands back the next name in ppName; AssemblyCacheEnum treats a null ppName as the end of
        /// the enumeration.
        /// </summary>
        [PreserveSig()]
        int GetNextAssembly(IntPtr pvReserved, out IAssemblyName ppName, int flags);

        [PreserveSig()]
        int Reset();

        [PreserveSig()]
        int Clone(out IAssemblyEnum ppEnum);
    }

    /// <summary>
    /// Members must stay in this exact order, Reserved placeholders included, because a ComImport
    /// IUnknown interface is called by vtable slot position.
    /// </summary>
    [ComImport]
    [Guid("CD193BC0-B4BC-11d2-9833-00C04FC31D2E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAssemblyName
    {
        [PreserveSig()]
        int SetProperty(
            int PropertyId,
            IntPtr pvProperty,
            int cbProperty);

        [PreserveSig()]
        int GetProperty(
            int PropertyId,
            IntPtr pvProperty,
            ref int pcbProperty);

        [PreserveSig()]
        int Finalize();

        /// <summary>
        /// The caller passes its buffer capacity in pccDisplayName; GetFullName supplies a
        /// StringBuilder of 1024 characters with a matching count of 1024.
        /// </summary>
        [PreserveSig()]
        int GetDisplayName(
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pDisplayName,
            ref int pccDisplayName,
            int displayFlags);

        [PreserveSig()]
        int Reserved(
            ref Guid guid,
            object obj1,
            object obj2,
            string string1,
            Int64 llFlags,
            IntPtr pvReserved,
            int cbReserved,
            out IntPtr ppv);

        [PreserveSig()]
        int GetName(
            ref int pccBuffer,
            StringBuilder pwzName);

        [PreserveSig()]
        int GetVersion(
            out int versionHi,
            out int versionLow);


        [PreserveSig()]
        int IsEqual(
            IAssemblyName pAsmName,
            int cmpFlags);


        [PreserveSig()]
        int Clone(out IAssemblyName pAsmName);

    }
}
