/*
 * Declares the managed bindings for a COM download component. The component is a creatable class
 * with Start, Stop, Suspend and Resume, plus an outgoing dispatch interface of seven callbacks
 * carrying a file index, a percent, a size, a speed or a result string. A caller creates the
 * object through the CFileDownloader interface, passes Start a BSTR named Xml, and subscribes
 * through the events on _IBaseFileDownloaderEvents_Event. The sink helper implements the outgoing
 * interface and relays each incoming call to its matching delegate field. The delegate types at
 * the end fix the managed signatures of those handlers.
 */
namespace FileDownloader
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;


    /// <summary>
    /// Implements the event interface so the component's callbacks land on a managed object.
    /// FHidden keeps it out of type-library browsing, and ClassInterfaceType.None means no class
    /// interface is exposed beyond _IBaseFileDownloaderEvents.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden), ClassInterface(ClassInterfaceType.None)]
    public sealed class _IBaseFileDownloaderEvents_SinkHelper : _IBaseFileDownloaderEvents
    {
        /// <summary>
        /// Each delegate field starts null, and a null field makes its callback a silent no-op, so
        /// a handler must be assigned before the component raises that event or the call is lost.
        /// </summary>
        public _IBaseFileDownloaderEvents_OnProgressEventHandler m_OnProgressDelegate = null;
        public _IBaseFileDownloaderEvents_OnStopEventHandler m_OnStopDelegate = null;
        public _IBaseFileDownloaderEvents_OnFileStartEventHandler m_OnFileStartDelegate = null;
        public _IBaseFileDownloaderEvents_OnFileFinishEventHandler m_OnFileFinishDelegate = null;
        public _IBaseFileDownloaderEvents_OnFileCurrentSizeEventHandler m_OnFileCurrentSizeDelegate = null;
        public _IBaseFileDownloaderEvents_OnFileErrorEventHandler m_OnFileErrorDelegate = null;
        public _IBaseFileDownloaderEvents_OnDownloadSpeedEventHandler m_OnDownloadSpeedDelegate = null;
        public int m_dwCookie = 0;
        /// <summary>
        /// Passes IndexFile and Percent through unchanged with no range check, so a call with (2,
        /// 150) reaches the handler as (2, 150).
        /// </summary>
        public void OnProgress(int IndexFile, int Percent)
        {
            if (m_OnProgressDelegate != null)
            {
                m_OnProgressDelegate(IndexFile, Percent);
            }
        }

        /// <summary>
        /// The BSTR has already been marshaled to a managed string here and is forwarded as is; a
        /// null BSTR arrives as null.
        /// </summary>
        public void OnStop(string XmlResult)
        {
            if (m_OnStopDelegate != null)
            {
                m_OnStopDelegate(XmlResult);
            }
        }

        public void OnFileStart(int IndexFile)
        {
            if (m_OnFileStartDelegate != null)
            {
                m_OnFileStartDelegate(IndexFile);
            }
        }

        public void OnFileFinish(int IndexFile)
        {
            if (m_OnFileFinishDelegate != null)
            {
                m_OnFileFinishDelegate(IndexFile);
            }
        }

        /// <summary>
        /// CurrentSize is a 64-bit unsigned value end to end, so sizes above 4 GB reach the handler
        /// without truncation.
        /// </summary>
        public void OnFileCurrentSize(int IndexFile, ulong CurrentSize)
        {
            if (m_OnFileCurrentSizeDelegate != null)
            {
                m_OnFileCurrentSizeDelegate(IndexFile, CurrentSize);
            }
        }

        public void OnFileError(int IndexFile)
        {
            if (m_OnFileErrorDelegate != null)
            {
                m_OnFileErrorDelegate(IndexFile);
            }
        }

        public void OnDownloadSpeed(ulong CurrentSpeed)
        {
            if (m_OnDownloadSpeedDelegate != null)
            {
                m_OnDownloadSpeedDelegate(CurrentSpeed);
            }
        }


        /// <summary>
        /// Internal, so only code in this assembly can create sink instances.
        /// </summary>
        internal _IBaseFileDownloaderEvents_SinkHelper()
        {
        }
    }



    
    /// <summary>
    /// The Guid is the class identifier used to create the component, and FCanCreate marks it
    /// creatable. ComSourceInterfaces names the outgoing interface as a list ended by a double
    /// null. Every member is extern, so the runtime routes each call to the COM object.
    /// </summary>
    [ComImport, Guid("F215FFBC-17EA-43B8-BA35-A36EC2AB9F93"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("FileDownloader._IBaseFileDownloaderEvents\0\0")]
    public class CFileDownloaderClass : IFileDownloader, CFileDownloader, _IBaseFileDownloaderEvents_Event
    {
        /// <summary>
        /// DispIds 1 to 4 match those on IFileDownloader, so a call through either the class or the
        /// interface reaches the same method.
        /// </summary>
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Start([In, MarshalAs(UnmanagedType.BStr)] string Xml);
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Stop();
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Suspend();
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Resume();
        /// <summary>
        /// The extern events are wired by the runtime to the event provider named on
        /// _IBaseFileDownloaderEvents_Event, which attaches the handler to the component's
        /// callbacks.
        /// </summary>
        public virtual extern event _IBaseFileDownloaderEvents_OnProgressEventHandler OnProgress;
        public virtual extern event _IBaseFileDownloaderEvents_OnStopEventHandler OnStop;
        public virtual extern event _IBaseFileDownloaderEvents_OnFileStartEventHandler OnFileStart;
        public virtual extern event _IBaseFileDownloaderEvents_OnFileFinishEventHandler OnFileFinish;
        public virtual extern event _IBaseFileDownloaderEvents_OnFileCurrentSizeEventHandler OnFileCurrentSize;
        public virtual extern event _IBaseFileDownloaderEvents_OnFileErrorEventHandler OnFileError;
        public virtual extern event _IBaseFileDownloaderEvents_OnDownloadSpeedEventHandler OnDownloadSpeed;
    }

  



    /// <summary>
    /// Dual and dispatchable, so callers can bind either through the vtable in declaration order or
    /// late through IDispatch by DispId.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), Guid("3FE67320-6EA9-44E2-BDAA-E27892D71902")]
    public interface IFileDownloader
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Start([In, MarshalAs(UnmanagedType.BStr)] string Xml);
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Stop();
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Suspend();
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Resume();
    }

    /// <summary>
    /// Coclass interface: what a caller writes after new; it carries the IID of IFileDownloader.
    /// </summary>
    [ComImport, Guid("3FE67320-6EA9-44E2-BDAA-E27892D71902"), CoClass(typeof(CFileDownloaderClass))]
    public interface CFileDownloader : IFileDownloader, _IBaseFileDownloaderEvents_Event
    {
    }



    /// <summary>
    /// Pure IDispatch, so the component finds each callback by DispId (10 to 70 in steps of ten)
    /// rather than by vtable slot. The sink's methods must keep these exact signatures.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("FB91B6BC-10D9-4368-956D-910C73EC7A68"), TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface _IBaseFileDownloaderEvents
    {
        [DispId(10), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnProgress([In] int IndexFile, [In] int Percent);
        [DispId(20), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnStop([In, MarshalAs(UnmanagedType.BStr)] string XmlResult);
        [DispId(30), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnFileStart([In] int IndexFile);
        [DispId(40), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnFileFinish([In] int IndexFile);
        /// <summary>
        /// The ulong here must match the component's 64-bit unsigned argument; a narrower type
        /// would break dispatch of this callback.
        /// </summary>
        [DispId(50), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnFileCurrentSize([In] int IndexFile, [In] ulong CurrentSize);
        [DispId(60), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnFileError([In] int IndexFile);
        [DispId(70), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnDownloadSpeed([In] ulong CurrentSpeed);
    }

    /// <summary>
    /// Managed face of _IBaseFileDownloaderEvents: one event for each of its methods, added and
    /// removed through the event provider.
    /// </summary>
    [ComEventInterface(typeof(_IBaseFileDownloaderEvents), typeof(_IBaseFileDownloaderEvents_EventProvider)), TypeLibType(TypeLibTypeFlags.FHidden), ComVisible(false)]
    public interface _IBaseFileDownloaderEvents_Event
    {
        /// <summary>
        /// Each event carries the same name as its method on _IBaseFileDownloaderEvents, which is
        /// how a subscription pairs with the right callback.
        /// </summary>
        event _IBaseFileDownloaderEvents_OnProgressEventHandler OnProgress;
        event _IBaseFileDownloaderEvents_OnStopEventHandler OnStop;
        event _IBaseFileDownloaderEvents_OnFileStartEventHandler OnFileStart;
        event _IBaseFileDownloaderEvents_OnFileFinishEventHandler OnFileFinish;
        event _IBaseFileDownloaderEvents_OnFileCurrentSizeEventHandler OnFileCurrentSize;
        event _IBaseFileDownloaderEvents_OnFileErrorEventHandler OnFileError;
        event _IBaseFileDownloaderEvents_OnDownloadSpeedEventHandler OnDownloadSpeed;
    }

    /// <summary>
    /// ComVisible(false) keeps these delegate types out of any COM export; they serve only managed
    /// subscribers.
    /// </summary>
    [ComVisible(false)]
    public delegate void _IBaseFileDownloaderEvents_OnDownloadSpeedEventHandler([In] ulong CurrentSpeed);
    [ComVisible(false)]
    public delegate void _IBaseFileDownloaderEvents_OnFileCurrentSizeEventHandler([In] int IndexFile, [In] ulong CurrentSize);
    [ComVisible(false)]
    public delegate void _IBaseFileDownloaderEvents_OnFileErrorEventHandler([In] int IndexFile);
    [ComVisible(false)]
    public delegate void _IBaseFileDownloaderEvents_OnFileFinishEventHandler([In] int IndexFile);
    [ComVisible(false)]
    public delegate void _IBaseFileDownloaderEvents_OnFileStartEventHandler([In] int IndexFile);
    [ComVisible(false)]
    public delegate void _IBaseFileDownloaderEvents_OnProgressEventHandler([In] int IndexFile, [In] int Percent);
    /// <summary>
    /// The BStr attribute matches how the component passes the result string, so the handler
    /// receives it as a managed string.
    /// </summary>
    [ComVisible(false)]
    public delegate void _IBaseFileDownloaderEvents_OnStopEventHandler([In, MarshalAs(UnmanagedType.BStr)] string XmlResult);
}
