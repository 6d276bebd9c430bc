/*
 * Entry point for background work, usually reached through the shared Instance. Each manager owns
 * one agent registry that serves two paths. DoBackgroundWorkNow wraps work in a High-priority
 * Payload and gives it to an AsyncPayloadRunner, while DoBackgroundWorkQueued submits a payload
 * with the caller's priority to an IBackgroundWorkManager. Each payload names the agent guid and
 * the callback method that later receive the result. Errors from both paths, and refusals at the
 * payload cap, are re-raised through this class's Error event.
 */
using System;
using Alsavia.Threading.ServiceAgentManagement;
using OblaVo.CommonStructures;

namespace Alsavia.Threading
{
    /// <summary>
    /// Main class used to adding work to the default background worker object
    /// </summary>
    public class WorkManager : IDisposable
    {
        /// <summary>
        /// Created eagerly by the static initializer, so Instance normally returns it without
        /// taking the lock.
        /// </summary>
        private static WorkManager mDefaultManager = new WorkManager();
        private static readonly Object mLockObject = new Object();
        private readonly IBackgroundWorkManager mBackgroundWorkManager;
        private readonly ServiceAgentRegistry mServiceAgentRegistry;
        private readonly AsyncPayloadRunner mPayloadRunner;
        private bool mDisposed;

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public WorkManager()
        {
            // One registry is shared by both work paths, so an agent registered through
            // MyServiceAgentRegistry is visible to both.
            mServiceAgentRegistry = new ServiceAgentRegistry();
            mBackgroundWorkManager = new BackgroundWorkManager(mServiceAgentRegistry);
            // Both error sources feed WorkError, which re-raises on this manager's Error event;
            // Dispose unhooks them.
            mBackgroundWorkManager.Error += WorkError;

            mPayloadRunner = new AsyncPayloadRunner(mServiceAgentRegistry);
            mPayloadRunner.Error += WorkError;
        }
        #endregion

        #region Public Methods

        public void DoBackgroundWorkNow(string assemblyName, string className, string methodName, bool isStatic, Guid serviceAgentGuid, ServiceAgentContext callbackMethod, params Object[] dataList)
        {
            DoBackgroundWorkNow(assemblyName, className, methodName, isStatic, serviceAgentGuid, callbackMethod, null, dataList);
        }

        public void DoBackgroundWorkNow(string assemblyName, string className, string methodName, bool isStatic, Guid serviceAgentGuid, ServiceAgentContext callbackMethod, Type[] types, params Object[] dataList)
        {
            // Builds a reflection context from assembly, class and method names; isStatic chooses
            // between calling on the type and calling on a new instance.
            DoBackgroundWorkNow(new WorkMethodProxyContext(assemblyName, className, methodName, isStatic), serviceAgentGuid, callbackMethod, types, dataList);
        }

        public void DoBackgroundWorkNow(ProxyContextBase workContext, Guid serviceAgentGuid, ServiceAgentContext callbackMethod, params Object[] dataList)
        {
            DoBackgroundWorkNow(workContext, serviceAgentGuid, callbackMethod, null, dataList);
        }

        public void DoBackgroundWorkNow(ProxyContextBase workContext, Guid serviceAgentGuid, ServiceAgentContext callbackMethod, Type[] types, params Object[] dataList)
        {
            // Always uses High priority and goes to the payload runner rather than the queued
            // manager, so this class's Start, Stop and MaxPayloads do not apply to it.
            mPayloadRunner.SubmitPayload(new Payload(RequestPriority.High, workContext, serviceAgentGuid, callbackMethod, types, dataList));
        }

        public void DoBackgroundWorkQueued(RequestPriority priority, string assemblyName, string className, string methodName, bool isStatic, Guid serviceAgentGuid, ServiceAgentContext callbackMethod, params Object[] dataList)
        {
            DoBackgroundWorkQueued(priority, new WorkMethodProxyContext(assemblyName, className, methodName, isStatic), serviceAgentGuid, callbackMethod, null, dataList);
        }

        public void DoBackgroundWorkQueued(RequestPriority priority, ProxyContextBase workContext, Guid serviceAgentGuid, ServiceAgentContext callbackMethod, params Object[] dataList)
        {

            DoBackgroundWorkQueued(priority, workContext, serviceAgentGuid, callbackMethod, null, dataList);
        }

        public void DoBackgroundWorkQueued(RequestPriority priority, ProxyContextBase workContext, Guid serviceAgentGuid, ServiceAgentContext callbackMethod, Type[] typeList, params Object[] dataList)
        {
            var payload = new Payload(priority, workContext, serviceAgentGuid, callbackMethod, typeList, dataList);
            // At the MaxPayloads cap the work never runs, so the agent receives the refusal as its
            // result, as it would a work method's exception.
            if (!mBackgroundWorkManager.SubmitPayload(payload))
            {
                // PerformCallback runs synchronously on the calling thread, so the agent's
                // callback method runs before this method returns. A missing agent, or an
                // exception returned by the callback, goes to OnError.
                new ServiceAgentManager(mServiceAgentRegistry).PerformCallback(payload,
                    new InvalidOperationException("The background work manager is at its MaxPayloads cap"),
                    delegate(ref Exception ex) { OnError(ex); });
            }
        }
        #endregion

        #region Public Properties

        public ServiceAgentRegistry MyServiceAgentRegistry
        {
            get { return mServiceAgentRegistry; }
        }

        public static WorkManager Instance
        {
            get
            {
                // This is the fast path without the lock; the locked branch creates a manager only
                // if the field is still null.
                if (mDefaultManager != null)
                {
                    return mDefaultManager;
                }
                lock (mLockObject)
                {
                    return mDefaultManager ?? (mDefaultManager = new WorkManager());
                }
            }
            set
            {
                // Replacing the default manager does not dispose the previous one.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                lock (mLockObject)
                {
                    mDefaultManager = value;
                }
            }
        }

        public void Start()
        {
            mBackgroundWorkManager.Start();
        }

        public void Stop()
        {
            mBackgroundWorkManager.Stop();
        }

        /// <summary>
        /// Both caps pass straight through to the queued manager; the payload runner does not see
        /// them.
        /// </summary>
        public int MaxPayloads
        {
            get { return mBackgroundWorkManager.MaxPayloads; }
            set { mBackgroundWorkManager.MaxPayloads = value; }
        }

        public int MaxBackgroundThreads
        {
            get { return mBackgroundWorkManager.MaxBackgroundThreads; }
            set { mBackgroundWorkManager.MaxBackgroundThreads = value; }
        }

        #endregion

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed cleanup happens only when disposing is true; the finalizer path only marks the
        /// object as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!mDisposed)
            {
                if (disposing)
                {
                    mBackgroundWorkManager.Error -= WorkError;
                    // Only the queued manager is disposed here; the payload runner is just
                    // unsubscribed.
                    mBackgroundWorkManager.Dispose();
                    mPayloadRunner.Error -= WorkError;
                }
            }
            // This flag is set on every call, so a second Dispose does nothing.
            mDisposed = true;
        }

        ~WorkManager()
        {
            Dispose(false);
        }

        #endregion

        #region Events

        public event ErrorEventHandler Error;

        /// <summary>
        /// Raises the error event
        /// </summary>
        /// <param name="ex">The exception to pass through the event</param>
        private void OnError(Exception ex)
        {
            // With no subscriber, errors are dropped, including MaxPayloads refusals.
            if (Error != null)
            {
                var e = new ErrorEventArgs(ex);
                Error(this, e);
            }
        }

        /// <summary>
        /// Handles the Error Event
        /// </summary>
        /// <param name="sender">The sender of the error event</param>
        /// <param name="args">The arguments used for the error</param>
        private void WorkError(object sender, ErrorEventArgs args)
        {
            // Re-raises the error with this manager as the sender; the original sender is not
            // passed on.
            OnError(args.Exception);
        }

        #endregion
    }
}
