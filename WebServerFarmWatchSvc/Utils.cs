using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WebServerFarmWatchSvc
{
    [Flags]
    enum AssemblyCacheFlags
    {
        GAC = 2,
    }
    [Flags]
    enum AssemblyNameDisplayFlags
    {
        VERSION = 0x00000001,
        CULTURE = 0x00000002,
        PUBLIC_KEY_TOKEN = 0x00000004,
        PROCESSORARCHITECTURE = 0x00000020,
        RETARGETABLE = 0x00000080,
        ALL = VERSION | CULTURE | PUBLIC_KEY_TOKEN | PROCESSORARCHITECTURE | RETARGETABLE,
    }
    enum CreateAssemblyNameObjectFlags
    {
        CANOF_DEFAULT = 0,
        CANOF_PARSE_DISPLAY_NAME = 0x1,
    }

    public enum AssemblyCommitFlags
    {
        Default = 1,
        Force = 2
    }

    public enum AssemblyCacheUninstallDisposition
    {
        Unknown = 0,
        Uninstalled = 1,
        StillInUse = 2,
        AlreadyUninstalled = 3,
        DeletePending = 4,
        HasInstallReference = 5,
        ReferenceNotFound = 6,
    }

    /// <summary>
    /// NOTE some partial code being here: https://github.com/dotnet/winforms/blob/4203ce26d2e8193eec8cfdf761b71c9edb64ab19/src/System.Windows.Forms.Design/src/System/Windows/Forms/Design/AssemblyCachehelper.cs#L11
    /// </summary>
    [ComImport]
    [Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAssemblyCache
    {
        [PreserveSig]
        int UninstallAssembly(int flags, [MarshalAs(UnmanagedType.LPWStr)] string assemblyName, IntPtr pvReserved, out AssemblyCacheUninstallDisposition disposition);
        [PreserveSig]
        int QueryAssemblyInfo(int flags, [MarshalAs(UnmanagedType.LPWStr)] string assemblyName, ref AssemblyInfo assemblyInfo);
        [PreserveSig]
        int Reserved(int flags, IntPtr pvReserved, out object ppAsmItem, [MarshalAs(UnmanagedType.LPWStr)] string assemblyName);
        [PreserveSig]
        int Reserved(out object ppAsmScavenger);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct AssemblyInfo
    {
        public int cbAssemblyInfo;
        public int assemblyFlags;
        public Int64 assemblySizeInKB;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string currentAssemblyPath;
        public int cchBuf;
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("21b8916c-f28e-11d2-a473-00c04f8ef448")]
    interface IAssemblyEnum
    {
        [PreserveSig]
        int GetNextAssembly(IntPtr pvReserved, out IAssemblyName ppName, int flags);
        [PreserveSig]
        int Reset();
        [PreserveSig]
        int Clone(out IAssemblyEnum ppEnum);
    }

    [ComImport]
    [Guid("CD193BC0-B4BC-11d2-9833-00C04FC31D2E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAssemblyName
    {
        [PreserveSig]
        int SetProperty(int PropertyId, IntPtr pvProperty, int cbProperty);
        [PreserveSig]
        int GetProperty(int PropertyId, IntPtr pvProperty, ref int pcbProperty);
        [PreserveSig]
        int Finalize();
        [PreserveSig]
        int GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pDisplayName, ref int pccDisplayName, int displayFlags);
        [PreserveSig]
        int Reserved(ref Guid guid, object obj1, object obj2, string string1, Int64 llFlags, IntPtr pvReserved, int cbReserved, out IntPtr ppv);
        [PreserveSig]
        int GetName(ref int pccBuffer, StringBuilder pwzName);
        [PreserveSig]
        int GetVersion(out int versionHi, out int versionLow);
        [PreserveSig]
        int IsEqual(IAssemblyName pAsmName, int cmpFlags);
        [PreserveSig]
        int Clone(out IAssemblyName pAsmName);
    }

    [ComVisible(false)]
    public class AssemblyCacheEnum
    {
        private IAssemblyEnum m_AssemblyEnum = null;
        private bool done = false;

        public AssemblyCacheEnum(string assemblyName)
        {
            int hr = 0;
            IAssemblyName fusionAsmName = null;

            if (assemblyName != null)
            {
                hr = Utils.CreateAssemblyNameObject(out fusionAsmName, assemblyName, CreateAssemblyNameObjectFlags.CANOF_PARSE_DISPLAY_NAME, IntPtr.Zero);
            }
            if (hr >= 0)
            {
                hr = Utils.CreateAssemblyEnum(out m_AssemblyEnum, IntPtr.Zero, fusionAsmName,
                    AssemblyCacheFlags.GAC, IntPtr.Zero);
            }
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
            // no assembly matches: fusion returns S_FALSE and no enumerator
            done = (m_AssemblyEnum == null);
        }

        public string GetNextAssembly()
        {
            int hr = 0;
            IAssemblyName fusionAsmName = null;

            if (done)
            {
                return null;
            }

            hr = m_AssemblyEnum.GetNextAssembly(IntPtr.Zero, out fusionAsmName, 0);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            if (fusionAsmName != null)
            {
                return GetFullName(fusionAsmName);
            }
            else
            {
                done = true;
                return null;
            }
        }

        private string GetFullName(IAssemblyName fusionAsmName)
        {
            int hr = 0;
            StringBuilder sbDisplayName = new StringBuilder(1024);
            int iLen = 1024;

            hr = fusionAsmName.GetDisplayName(sbDisplayName, ref iLen, (int)AssemblyNameDisplayFlags.ALL);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            return sbDisplayName.ToString();
        }

    }
    class Utils
    {
        [DllImport("fusion.dll")]
        internal static extern int CreateAssemblyEnum(out IAssemblyEnum ppEnum, IntPtr pUnkReserved,
                    IAssemblyName pName, AssemblyCacheFlags flags, IntPtr pvReserved);
        [DllImport("fusion.dll")]
        internal static extern int CreateAssemblyNameObject(
            out IAssemblyName ppAssemblyNameObj,
            [MarshalAs(UnmanagedType.LPWStr)] string szAssemblyName,
            CreateAssemblyNameObjectFlags flags,
            IntPtr pvReserved);

        [DllImport("fusion.dll")]
        internal static extern int CreateAssemblyCache(out IAssemblyCache ppAsmCache, int reserved);
    }

}
