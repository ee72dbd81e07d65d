using System;
using System.Runtime.InteropServices;

namespace TheLongView.Helper
{
    /// <summary>
    /// The COM IClassFactory interface: CoRegisterClassObject registers the factory that
    /// implements it, and the widget host's CreateInstance goes through it.
    /// </summary>
    [ComVisible(true)]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IClassFactory
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the return value, so codes such as
        /// CLASS_E_NOAGGREGATION reach COM instead of becoming exceptions.
        /// </summary>
        [PreserveSig]
        int CreateInstance(IntPtr outer, ref Guid riid, out IntPtr instance);

        [PreserveSig]
        int LockServer(bool doLock);
    }
}
