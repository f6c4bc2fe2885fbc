using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.UpdateController;
using FenleNex.Win.SharedDependencies.Utilities.Logging.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers
{
    /// <summary>
    /// Base class that implements common functionality for applications taht require multiple actions be finished before 
    /// the application is allowed to run
    /// </summary>
    /// <remarks>
    /// Any application-specific code should be in a subclass
    /// </remarks>
    internal abstract class TurboManagerBase : ITurboBase
    {
        #region Data Members

        /// <summary>
        /// Logger used for tracing
        /// </summary>
        protected readonly IAbstractLogger _logger;

        /// <summary>
        /// See <see cref="ITurboBase.LimeLMGUID"/>
        /// </summary>
        protected string _limeLMGUID;

        /// <summary>
        /// See <see cref="ITurboBase.AppName"/>
        /// </summary>
        protected string _appName;

        /// <summary>
        /// See <see cref="ITurboBase.RemoteHLMFloatingEnabled"/>
        /// </summary>
        protected bool _remoteHLMFloatingEnabled;

        /// <summary>
        /// See <see cref="ITurboBase.Server"/>
        /// </summary>
        protected string _server;

        /// <summary>
        /// Callback to determine whether the app can run or not
        /// </summary>
        protected Func<VersionInformation, DateTime?, string[], Task<VersionInformation?>> _getAllowedVersionInformation;

        /// <summary>
        /// See <see cref="ITurboBase.SettingsProvider"/>
        /// </summary>
        protected ISettingsProvider _settingsProvider;

        /// <summary>
        /// See <see cref="ITurboBase.LicenseType"/>
        /// </summary>
        private LicenseActivationMode _licenseType;

        /// <summary>
        /// Handler that gets fired when any action starts
        /// </summary>
        private EventHandler _actionStarted;

        /// <summary>
        /// Handler that gets fired when all the actions are complete
        /// </summary>
        private EventHandler _managerFinished;

        /// <summary>
        /// Handler that gets fired when a property changes
        /// </summary>
        private PropertyChangedEventHandler _propertyChanged;

        /// <summary>
        /// Object containing information about the state of the license
        /// </summary>
        protected LicenseInformation _licenseInformation;

        /// <summary>
        /// Field containing the results of checking for a new version of the requesting application, 
        /// if one exists and the manager is configured to do this
        /// </summary>
        private VersionInformation _loadedVersionInformation;

        /// <summary>
        /// Callback to determine msg response value
        /// </summary>
        private Func<DependencyObject, string, bool> _getResponseDelegate;

        #endregion

        /// <summary>
        /// The logger is kept for subclasses; it may be null.
        /// </summary>
        protected TurboManagerBase(IAbstractLogger logger = null)
        {
            _logger = logger;
        }

        #region Properties

        /// <summary>
        /// The activation mode of the license
        /// </summary>
        public LicenseActivationMode LicenseActivationMode
        {
            // A plain field with no change notification, so binding to it will not update when it
            // is reassigned.
            get { return this._licenseType; }
            set { this._licenseType = value; }
        }

        /// <summary>
        /// Object containing information about the state of the license, changes of it are relayed through <see cref="LicenseInformationChanged"/>
        /// </summary>
        public LicenseInformation LicenseInformation
        {
            // Subclasses may write _licenseInformation directly, but doing so skips the
            // subscription bookkeeping in the setter.
            get { return this._licenseInformation; }
            set
            {
                // Assigning the same instance again returns early. Without this guard the handler
                // would be subscribed twice and every change would be relayed twice.
                if (this._licenseInformation == value)
                    return;

                // Detaches from the old instance first, so changes on a replaced
                // LicenseInformation stop reaching PropertyChanged listeners. This also stops the
                // old instance from keeping this manager alive through its handler list.
                if (this._licenseInformation != null)
                    this._licenseInformation.PropertyChanged -= this.OnLicenseInformationChanged;

                this._licenseInformation = value;

                // Null is allowed and leaves nothing subscribed. Replacing the instance raises no
                // PropertyChanged of its own; only changes made inside the new instance are
                // relayed.
                if (this._licenseInformation != null)
                    this._licenseInformation.PropertyChanged += this.OnLicenseInformationChanged;
            }
        }

        /// <summary>
        /// See <see cref="_loadedVersionInformation"/>
        /// </summary>
        public VersionInformation AllowedVersion
        {
            // No change notification is raised here either; only LicenseInformation changes reach
            // PropertyChanged.
            get { return this._loadedVersionInformation; }
            set { this._loadedVersionInformation = value; }
        }

        /// <summary>
        /// See <see cref="_getResponseDelegate"/>
        /// </summary>
        public Func<DependencyObject, string, bool> ShowLicenseError
        {
            // This can be null until a caller assigns it, so code that invokes it needs to handle
            // the unassigned case.
            get { return this._getResponseDelegate; }
            set { this._getResponseDelegate = value; }
        }

        #endregion

        #region Interface Methods

        /// <summary>
        /// Method to initialize the object after it's constructed but before the counters are run
        /// </summary>
        /// <param name="licenseType">See <see cref="_licenseType"/></param>
        /// <param name="limeLMGUID">See <see cref="_limeLMGUID"/></param>
        /// <param name="currentAppName">See <see cref="_appName"/></param>
        /// <param name="allowedToRunFunc">See <see cref="_getAllowedVersionInformation"/></param>
        /// <param name="remoteHLMFloatingEnabled">See <see cref="_remoteHLMFloatingEnabled"/></param>
        /// <param name="daysBetweenChecks">Number of days at which the license should be rechecked</param>
        /// <param name="graceDaysOnInetErr">How many days to allow a log in the case of an internet connectivity error</param>
        /// <param name="settingsProvider">See <see cref="_settingsProvider"/></param>
        /// <param name="apiServer">The server used to check floating licenses, will default to production cloud if not assigned</param>
        /// <param name="licenseFileLocation">See <see cref="LicenseInformation.LicenseFileLocation"/></param>
        /// <param name="assertUnitTestLogging">Whether to assert logging in a unit test to force unit test failure</param>
        public abstract void Initialize(LicenseActivationMode licenseType,
            string limeLMGUID,
            string currentAppName,
            Func<VersionInformation, DateTime?, string[], Task<VersionInformation?>> allowedToRunFunc,
            bool remoteHLMFloatingEnabled = false,
            int daysBetweenChecks = 0,
            int graceDaysOnInetErr = 0,
            ISettingsProvider settingsProvider = null,
            string apiServer = null,
            string licenseFileLocation = null,
            bool assertUnitTestLogging = false);


        /// <summary>
        /// This will check the license.
        /// </summary>
        public abstract Task CheckLicense();

        /// <summary>
        /// This should be called explicitly after the manager is finished being used.
        /// </summary>
        public abstract Task Finalize();
        #endregion

        #region Events
        /// <summary>
        /// Event that is fired when the manager has completed all of its actions
        /// </summary>
        /// <remarks>
        /// This is used in console apps since a console app might spawn multiple windows
        /// during execution, use this to only finish the task of displaying the UI once all the managers are done
        /// </remarks>
        public event EventHandler MethodFinishedEvent
        {
            add
            {
                // Delegates are immutable, so each add or remove builds a new invocation list and
                // swaps it in atomically. This replaces the lock that a field-like event would
                // use.
                EventHandler tempHandler, localHandler, newHandler;
                localHandler = this._managerFinished;
                do
                {
                    tempHandler = localHandler;
                    // A null list combined with value gives value itself. Combining with a null
                    // value leaves the list unchanged.
                    newHandler = (EventHandler)Delegate.Combine(tempHandler, value);
                    // Publishes the combined delegate only if the field still holds the snapshot
                    // taken at the start of this pass. If another thread changed it in between,
                    // CompareExchange returns the newer value, and the loop retries with that
                    // value. Concurrent subscriptions are therefore never lost.
                    localHandler = Interlocked.CompareExchange(ref this._managerFinished, newHandler, tempHandler);
                } while (localHandler != tempHandler);
            }
            remove
            {
                EventHandler tempHandler, localHandler, newHandler;
                localHandler = this._managerFinished;
                do
                {
                    tempHandler = localHandler;
                    // Delegate.Remove drops the last matching occurrence of the handler. It leaves
                    // the list unchanged when the handler is absent, and it yields null when the
                    // last handler is removed.
                    newHandler = (EventHandler)Delegate.Remove(tempHandler, value);
                    localHandler = Interlocked.CompareExchange(ref this._managerFinished, newHandler, tempHandler);
                } while (localHandler != tempHandler);
            }
        }

        /// <summary>
        /// Event that is fired when the manager has started the sequence of counter commands to run
        /// </summary>
        /// <remarks>
        /// This is used in console apps since a console app might spawn multiple windows
        /// during execution, use this to only show the splash screen on one thread
        /// </remarks>
        public event EventHandler MethodStartedEvent
        {
            add
            {
                EventHandler tempHandler, localHandler, newHandler;
                localHandler = this._actionStarted;
                do
                {
                    tempHandler = localHandler;
                    // This uses the same lock-free retry as MethodFinishedEvent, applied to
                    // _actionStarted.
                    newHandler = (EventHandler)Delegate.Combine(tempHandler, value);
                    localHandler = Interlocked.CompareExchange(ref this._actionStarted, newHandler, tempHandler);
                } while (localHandler != tempHandler);
            }
            remove
            {
                EventHandler tempHandler, localHandler, newHandler;
                localHandler = this._actionStarted;
                do
                {
                    tempHandler = localHandler;
                    newHandler = (EventHandler)Delegate.Remove(tempHandler, value);
                    localHandler = Interlocked.CompareExchange(ref this._actionStarted, newHandler, tempHandler);
                } while (localHandler != tempHandler);
            }
        }

        /// <summary>
        /// Event that is fired when a property of the license information changes
        /// </summary>
        public event PropertyChangedEventHandler LicenseInformationChanged
        {
            add
            {
                PropertyChangedEventHandler tempHandler, localHandler, newHandler;
                localHandler = this._propertyChanged;
                do
                {
                    tempHandler = localHandler;
                    // This uses the same lock-free retry, applied to _propertyChanged.
                    newHandler = (PropertyChangedEventHandler)Delegate.Combine(tempHandler, value);
                    localHandler = Interlocked.CompareExchange(ref this._propertyChanged, newHandler, tempHandler);
                } while (localHandler != tempHandler);
            }
            remove
            {
                PropertyChangedEventHandler tempHandler, localHandler, newHandler;
                localHandler = this._propertyChanged;
                do
                {
                    tempHandler = localHandler;
                    newHandler = (PropertyChangedEventHandler)Delegate.Remove(tempHandler, value);
                    localHandler = Interlocked.CompareExchange(ref this._propertyChanged, newHandler, tempHandler);
                } while (localHandler != tempHandler);
            }
        }
        #endregion

        /// <summary>
        /// Event that is fired when the state of the license has changed
        /// </summary>
        public event EventHandler LicenseChangedEvent;

        #region Events Containers
        /// <summary>
        /// Method that raises the <see cref="LicenseChangedEvent"/>
        /// </summary>
        protected void OnLicenseChangedEvent()
        {
            this.LicenseChangedEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Method that raises the <see cref="MethodFinishedEvent"/>
        /// </summary>
        protected void RaiseMethodFinishedEvent()
        {
            // The null-conditional reads the field once, so a handler removed on another thread
            // between the check and the call cannot cause a NullReferenceException. Listeners
            // still run on the thread that raises the event.
            this._managerFinished?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Method that raises the <see cref="MethodStartedEvent"/>
        /// </summary>
        protected void RaiseMethodStartedEvent()
        {
            // A fresh EventArgs is created on every call. Raising happens synchronously before
            // this method returns.
            this._actionStarted?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Relays property changes of the license information to the <see cref="LicenseInformationChanged"/> listeners
        /// </summary>
        private void OnLicenseInformationChanged(object sender, PropertyChangedEventArgs e)
        {
            // The original sender is passed on rather than this manager, so listeners see the
            // LicenseInformation instance as the source. The event args, including the property
            // name, are forwarded unchanged.
            this._propertyChanged?.Invoke(sender, e);
        }

        #endregion
    }

}
