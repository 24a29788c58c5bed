/*
 * Exposes the downloader component's COM connection-point events as seven .NET events by giving
 * each subscription its own COM advise. The constructor only stores the component as a
 * connection-point container. The first handler added looks up the connection point for the
 * _IBaseFileDownloaderEvents interface. Every add wraps its delegate in a fresh sink helper,
 * advises it, and records the returned cookie in a list shared by all events. Removing a handler
 * unadvises its helper by cookie, and removing the last listed helper releases the connection
 * point, so a later add looks it up again. All of this state is guarded by locking on the provider
 * instance, and the finalizer or Dispose unadvises whatever is still registered.
 */
namespace FileDownloader
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Threading;

    internal sealed class _IBaseFileDownloaderEvents_EventProvider : _IBaseFileDownloaderEvents_Event, IDisposable
    {
        /// <summary>
        /// Set by the constructor and kept for the provider's whole life; Init asks it for a
        /// connection point again each time the previous one has been released.
        /// </summary>
        private IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Holds one sink helper per successful add, in subscription order, across all seven
        /// events; Init creates it, and the last removal or the finalizer clears it together with
        /// m_ConnectionPoint.
        /// </summary>
        private ArrayList m_aEventSinkHelpers;
        /// <summary>
        /// Null until the first add and again after the last handler is removed; every add method
        /// tests it to decide whether Init must run.
        /// </summary>
        private IConnectionPoint m_ConnectionPoint;

        /// <summary>
        /// Runs only under the lock and only while no connection point is held, so replacing the
        /// list here never discards live helpers.
        /// </summary>
        private void Init()
        {
            // The GUID of the events interface is the IID under which the component's connection
            // point is looked up.
            Guid iid = typeof(_IBaseFileDownloaderEvents).GUID;
            // A container with no connection point for this IID reports a failing HRESULT, which
            // surfaces as an exception; m_ConnectionPoint then stays null, the list is not
            // created, and the calling add rethrows after its finally releases the lock.
            this.m_ConnectionPointContainer.FindConnectionPoint(ref iid, out this.m_ConnectionPoint);
            // A new, empty list starts each connection-point lifetime.
            this.m_aEventSinkHelpers = new ArrayList();
        }

        /// <summary>
        /// Subscribes one handler through its own COM sink: adding the same delegate twice advises
        /// two helpers, and each later remove call detaches only one of them.
        /// </summary>
        public void add_OnProgress(_IBaseFileDownloaderEvents_OnProgressEventHandler handler)
        {
            // Locking the instance serializes this with the other add and remove methods and the
            // finalizer, which all read and reset the same two fields.
            Monitor.Enter(this);
            try
            {
                // The first add, or the first after every handler was removed, looks up the
                // connection point here.
                if (this.m_ConnectionPoint == null)
                {
                    this.Init();
                }
                // Only the OnProgress delegate is set on this helper, so remove_OnProgress is the
                // method that matches it.
                _IBaseFileDownloaderEvents_SinkHelper helper = new _IBaseFileDownloaderEvents_SinkHelper();
                int pdwCookie = 0;
                // Advise runs before the helper is listed, so if Advise throws, nothing is added
                // and no entry is left holding a cookie that was never issued.
                this.m_ConnectionPoint.Advise(helper, out pdwCookie);
                // The cookie is the only handle for undoing this Advise; remove and the finalizer
                // pass it back to Unadvise.
                helper.m_dwCookie = pdwCookie;
                helper.m_OnProgressDelegate = handler;
                // Listing the helper keeps it reachable from this provider and lets remove and the
                // finalizer find its cookie.
                this.m_aEventSinkHelpers.Add(helper);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Detaches at most one subscription, the first listed match; a handler that was never
        /// added, or a call made before any add, changes nothing.
        /// </summary>
        public void remove_OnProgress(_IBaseFileDownloaderEvents_OnProgressEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                // The list is null before the first add and after the last removal, and then there
                // is nothing to detach.
                if (this.m_aEventSinkHelpers != null)
                {
                    // count is read once before the loop; it stays valid because the loop exits
                    // right after the single RemoveAt.
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        _IBaseFileDownloaderEvents_SinkHelper helper = (_IBaseFileDownloaderEvents_SinkHelper) this.m_aEventSinkHelpers[i];
                        // Delegate.Equals compares target and method, so a separately created
                        // delegate for the same method on the same object also matches.
                        if ((helper.m_OnProgressDelegate != null) && helper.m_OnProgressDelegate.Equals(handler))
                        {
                            // The entry is removed first, then its advise is undone with the
                            // cookie stored when it was added.
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            // count is the size before removal, so 1 means the list is now empty.
                            // Example: with one OnProgress and one OnStop helper, count is 2 and
                            // removing the OnProgress one keeps the connection point; a later
                            // remove_OnStop sees count 1 and releases it.
                            if (count == 1)
                            {
                                // Releasing the runtime callable wrapper drops this provider's
                                // reference to the connection point, and nulling both fields makes
                                // the next add call Init again.
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Follows the same steps as add_OnProgress, storing the handler in the helper's OnStop
        /// field.
        /// </summary>
        public void add_OnStop(_IBaseFileDownloaderEvents_OnStopEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_ConnectionPoint == null)
                {
                    this.Init();
                }
                _IBaseFileDownloaderEvents_SinkHelper helper = new _IBaseFileDownloaderEvents_SinkHelper();
                int pdwCookie = 0;
                this.m_ConnectionPoint.Advise(helper, out pdwCookie);
                helper.m_dwCookie = pdwCookie;
                helper.m_OnStopDelegate = handler;
                this.m_aEventSinkHelpers.Add(helper);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Mirrors remove_OnProgress but matches on the OnStop field; the count-of-one release
        /// counts helpers of every event, not only OnStop ones.
        /// </summary>
        public void remove_OnStop(_IBaseFileDownloaderEvents_OnStopEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_aEventSinkHelpers != null)
                {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        _IBaseFileDownloaderEvents_SinkHelper helper = (_IBaseFileDownloaderEvents_SinkHelper) this.m_aEventSinkHelpers[i];
                        if ((helper.m_OnStopDelegate != null) && helper.m_OnStopDelegate.Equals(handler))
                        {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if (count == 1)
                            {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Follows the same steps as add_OnProgress, storing the handler in the helper's
        /// OnFileStart field.
        /// </summary>
        public void add_OnFileStart(_IBaseFileDownloaderEvents_OnFileStartEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_ConnectionPoint == null)
                {
                    this.Init();
                }
                _IBaseFileDownloaderEvents_SinkHelper helper = new _IBaseFileDownloaderEvents_SinkHelper();
                int pdwCookie = 0;
                this.m_ConnectionPoint.Advise(helper, out pdwCookie);
                helper.m_dwCookie = pdwCookie;
                helper.m_OnFileStartDelegate = handler;
                this.m_aEventSinkHelpers.Add(helper);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Mirrors remove_OnProgress, matching on the OnFileStart field; helpers for other events
        /// stay advised.
        /// </summary>
        public void remove_OnFileStart(_IBaseFileDownloaderEvents_OnFileStartEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_aEventSinkHelpers != null)
                {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        _IBaseFileDownloaderEvents_SinkHelper helper = (_IBaseFileDownloaderEvents_SinkHelper) this.m_aEventSinkHelpers[i];
                        if ((helper.m_OnFileStartDelegate != null) && helper.m_OnFileStartDelegate.Equals(handler))
                        {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if (count == 1)
                            {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Follows the same steps as add_OnProgress, storing the handler in the helper's
        /// OnFileFinish field.
        /// </summary>
        public void add_OnFileFinish(_IBaseFileDownloaderEvents_OnFileFinishEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_ConnectionPoint == null)
                {
                    this.Init();
                }
                _IBaseFileDownloaderEvents_SinkHelper helper = new _IBaseFileDownloaderEvents_SinkHelper();
                int pdwCookie = 0;
                this.m_ConnectionPoint.Advise(helper, out pdwCookie);
                helper.m_dwCookie = pdwCookie;
                helper.m_OnFileFinishDelegate = handler;
                this.m_aEventSinkHelpers.Add(helper);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Mirrors remove_OnProgress, matching on the OnFileFinish field and releasing the
        /// connection point only when this was the last helper in the shared list.
        /// </summary>
        public void remove_OnFileFinish(_IBaseFileDownloaderEvents_OnFileFinishEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_aEventSinkHelpers != null)
                {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        _IBaseFileDownloaderEvents_SinkHelper helper = (_IBaseFileDownloaderEvents_SinkHelper) this.m_aEventSinkHelpers[i];
                        if ((helper.m_OnFileFinishDelegate != null) && helper.m_OnFileFinishDelegate.Equals(handler))
                        {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if (count == 1)
                            {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Follows the same steps as add_OnProgress, storing the handler in the helper's
        /// OnFileCurrentSize field.
        /// </summary>
        public void add_OnFileCurrentSize(_IBaseFileDownloaderEvents_OnFileCurrentSizeEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_ConnectionPoint == null)
                {
                    this.Init();
                }
                _IBaseFileDownloaderEvents_SinkHelper helper = new _IBaseFileDownloaderEvents_SinkHelper();
                int pdwCookie = 0;
                this.m_ConnectionPoint.Advise(helper, out pdwCookie);
                helper.m_dwCookie = pdwCookie;
                helper.m_OnFileCurrentSizeDelegate = handler;
                this.m_aEventSinkHelpers.Add(helper);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Mirrors remove_OnProgress, matching on the OnFileCurrentSize field.
        /// </summary>
        public void remove_OnFileCurrentSize(_IBaseFileDownloaderEvents_OnFileCurrentSizeEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_aEventSinkHelpers != null)
                {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        _IBaseFileDownloaderEvents_SinkHelper helper = (_IBaseFileDownloaderEvents_SinkHelper) this.m_aEventSinkHelpers[i];
                        if ((helper.m_OnFileCurrentSizeDelegate != null) && helper.m_OnFileCurrentSizeDelegate.Equals(handler))
                        {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if (count == 1)
                            {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Follows the same steps as add_OnProgress, storing the handler in the helper's
        /// OnFileError field.
        /// </summary>
        public void add_OnFileError(_IBaseFileDownloaderEvents_OnFileErrorEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_ConnectionPoint == null)
                {
                    this.Init();
                }
                _IBaseFileDownloaderEvents_SinkHelper helper = new _IBaseFileDownloaderEvents_SinkHelper();
                int pdwCookie = 0;
                this.m_ConnectionPoint.Advise(helper, out pdwCookie);
                helper.m_dwCookie = pdwCookie;
                helper.m_OnFileErrorDelegate = handler;
                this.m_aEventSinkHelpers.Add(helper);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Mirrors remove_OnProgress, matching on the OnFileError field.
        /// </summary>
        public void remove_OnFileError(_IBaseFileDownloaderEvents_OnFileErrorEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_aEventSinkHelpers != null)
                {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        _IBaseFileDownloaderEvents_SinkHelper helper = (_IBaseFileDownloaderEvents_SinkHelper) this.m_aEventSinkHelpers[i];
                        if ((helper.m_OnFileErrorDelegate != null) && helper.m_OnFileErrorDelegate.Equals(handler))
                        {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if (count == 1)
                            {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Follows the same steps as add_OnProgress, storing the handler in the helper's
        /// OnDownloadSpeed field.
        /// </summary>
        public void add_OnDownloadSpeed(_IBaseFileDownloaderEvents_OnDownloadSpeedEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_ConnectionPoint == null)
                {
                    this.Init();
                }
                _IBaseFileDownloaderEvents_SinkHelper helper = new _IBaseFileDownloaderEvents_SinkHelper();
                int pdwCookie = 0;
                this.m_ConnectionPoint.Advise(helper, out pdwCookie);
                helper.m_dwCookie = pdwCookie;
                helper.m_OnDownloadSpeedDelegate = handler;
                this.m_aEventSinkHelpers.Add(helper);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Mirrors remove_OnProgress, matching on the OnDownloadSpeed field.
        /// </summary>
        public void remove_OnDownloadSpeed(_IBaseFileDownloaderEvents_OnDownloadSpeedEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_aEventSinkHelpers != null)
                {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        _IBaseFileDownloaderEvents_SinkHelper helper = (_IBaseFileDownloaderEvents_SinkHelper) this.m_aEventSinkHelpers[i];
                        if ((helper.m_OnDownloadSpeedDelegate != null) && helper.m_OnDownloadSpeedDelegate.Equals(handler))
                        {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if (count == 1)
                            {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Only casts and stores the component; an object that does not implement
        /// IConnectionPointContainer fails here with InvalidCastException, and no connection point
        /// is requested until the first handler is added.
        /// </summary>
        public _IBaseFileDownloaderEvents_EventProvider(object container)
        {
            this.m_ConnectionPointContainer = (IConnectionPointContainer) container;
        }

        /// <summary>
        /// Each explicit interface event forwards to the matching public method, so subscribing
        /// through the interface and calling add_OnProgress directly share one list and one lock.
        /// </summary>
        event _IBaseFileDownloaderEvents_OnProgressEventHandler _IBaseFileDownloaderEvents_Event.OnProgress
        {
            add { this.add_OnProgress(value); }
            remove { this.remove_OnProgress(value); }
        }

        event _IBaseFileDownloaderEvents_OnStopEventHandler _IBaseFileDownloaderEvents_Event.OnStop
        {
            add { this.add_OnStop(value); }
            remove { this.remove_OnStop(value); }
        }

        event _IBaseFileDownloaderEvents_OnFileStartEventHandler _IBaseFileDownloaderEvents_Event.OnFileStart
        {
            add { this.add_OnFileStart(value); }
            remove { this.remove_OnFileStart(value); }
        }

        event _IBaseFileDownloaderEvents_OnFileFinishEventHandler _IBaseFileDownloaderEvents_Event.OnFileFinish
        {
            add { this.add_OnFileFinish(value); }
            remove { this.remove_OnFileFinish(value); }
        }

        event _IBaseFileDownloaderEvents_OnFileCurrentSizeEventHandler _IBaseFileDownloaderEvents_Event.OnFileCurrentSize
        {
            add { this.add_OnFileCurrentSize(value); }
            remove { this.remove_OnFileCurrentSize(value); }
        }

        event _IBaseFileDownloaderEvents_OnFileErrorEventHandler _IBaseFileDownloaderEvents_Event.OnFileError
        {
            add { this.add_OnFileError(value); }
            remove { this.remove_OnFileError(value); }
        }

        event _IBaseFileDownloaderEvents_OnDownloadSpeedEventHandler _IBaseFileDownloaderEvents_Event.OnDownloadSpeed
        {
            add { this.add_OnDownloadSpeed(value); }
            remove { this.remove_OnDownloadSpeed(value); }
        }

        /// <summary>
        /// Unadvises every helper and releases the connection point, so the component holds no
        /// sink of this provider afterwards. Dispose runs it at once.
        /// </summary>
        ~_IBaseFileDownloaderEvents_EventProvider()
        {
            Monitor.Enter(this);
            try
            {
                // A null connection point means nothing was ever added, everything was removed, or
                // this body already ran, so running it again, as a second Dispose would, does
                // nothing.
                if (this.m_ConnectionPoint != null)
                {
                    // Every listed helper is unadvised by its cookie, whichever event it serves.
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        _IBaseFileDownloaderEvents_SinkHelper helper = (_IBaseFileDownloaderEvents_SinkHelper) this.m_aEventSinkHelpers[i];
                        this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                    }
                    // Released once after the loop, because every cookie belongs to this one
                    // connection point.
                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                    this.m_ConnectionPoint = null;
                    this.m_aEventSinkHelpers = null;
                }
            }
            catch (Exception)
            {
                // A finalizer must not throw; a component that is already gone leaves nothing to
                // release.
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Gives callers a way to detach all sinks deterministically instead of waiting for garbage
        /// collection.
        /// </summary>
        public void Dispose()
        {
            // Object.Finalize is protected, so it is looked up with NonPublic and Instance;
            // invoking it through reflection dispatches virtually, which runs this class's
            // finalizer body on the calling thread.
            typeof(object).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, null);
            // Without this, the collector would queue the finalizer to run again later, where it
            // would only find the fields already null.
            GC.SuppressFinalize(this);
        }
    }
}
