// Stand-in for the Connect client (FenleNex.Win.SharedDependencies.Connect.ConnectController), which registers this
// app with the remote transfer dashboard, gets a pincode for it from the Connect server and streams transfer progress
// to it. The server cannot be had, so this stand-in keeps the client's data locally, issues no pincode (the pincode
// event still fires, with no value) and drops the progress updates. Only the called members are here.
using System;
using System.Reflection;
using log4net;

namespace FenleNex.Win.SharedDependencies.Connect
{
    public class ConnectController
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static ConnectController _instance;

        private string _product;
        private string _clientName;
        private string _hardwareId;
        private string _productKey;
        private string _releaseType;

        public static ConnectController Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new ConnectController();

                return _instance;
            }
        }

        public event EventHandler PincodeChangedEvent;

        /// <summary>
        /// The pincode subscribers use to follow this client; no value while none has been issued.
        /// </summary>
        public Pincode Pincode { get; } = new Pincode();

        public void CreateClient(string product, string clientName, string hardwareId, string productKey, string releaseType)
        {
            _product = product;
            _clientName = clientName;
            _hardwareId = hardwareId;
            _productKey = productKey;
            _releaseType = releaseType;
        }

        /// <summary>
        /// Asks the Connect server for a pincode; without a server none is issued.
        /// </summary>
        public void GetPincode()
        {
            _logger.Info("Connect server not available: no pincode issued for " + _clientName);
            Pincode.Value = null;
            PincodeChangedEvent?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateClient(string clientName, bool notifySubscribers)
        {
            _clientName = clientName;
        }

        public void UpdateTransfer(Guid identifier, string destination, long totalBytes, long bytesDone, long speed, long secondsRemaining, TransferStatus status)
        {
        }

        /// <summary>
        /// Revokes the subscribers' access; their next pincode comes through <see cref="PincodeChangedEvent"/>.
        /// </summary>
        public void RevokeAllSubscribersAccess()
        {
            GetPincode();
        }
    }

    public class Pincode
    {
        public int? Value { get; internal set; }
    }

    public enum TransferStatus
    {
        Waiting,
        Copy,
        Verification,
        RollingBack,
        RolledBack,
        RolledBackOthersFailed,
        FailedRollingBack,
        Completed,
        Aborted,
        Failed
    }
}
