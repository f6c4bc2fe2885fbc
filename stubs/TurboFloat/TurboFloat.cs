// Stand-in for wyDay's TurboFloat .NET wrapper (class wyDay.TF.TurboFloat), which calls the native TurboFloat library
// and leases a licence from a TurboFloat server. Neither can be had here, so this stand-in always refuses: it holds
// no lease, a lease request fails as the library does when the server cannot be reached, and no feature can be read.
// Also here: the wrapper's StatusArgs and InternetException, which FenleNex.Win.SharedDependencies.LicenseController's TF folder lacks. Only called members.
using System;

namespace wyDay.TF
{
    public class TurboFloat
    {
        private readonly string _versionGuid;
        private string _serverAddress;
        private ushort _serverPort;

        public TurboFloat(string vGUID, LeaseCallbackHandler leaseCallback)
        {
            _versionGuid = vGUID;
            if (leaseCallback != null)
                LeaseChange += leaseCallback;
        }

        /// <summary>
        /// Raised by the library when a lease changes; no lease is ever held here, so it never fires.
        /// </summary>
        public event LeaseCallbackHandler LeaseChange;

        public bool HasLease()
        {
            return false;
        }

        public void SaveServer(string hostAddress, ushort port, TF_Flags flags)
        {
            _serverAddress = hostAddress;
            _serverPort = port;
        }

        /// <summary>
        /// No TurboFloat server can be reached from this stand-in.
        /// </summary>
        public void RequestLease()
        {
            throw new InternetException();
        }

        public string GetFeatureValue(string featureName)
        {
            throw new NoLeaseException();
        }

        public bool IsDateValid(string date_time, TF_DateCheckFlags flags)
        {
            return false;
        }

        public static void Cleanup()
        {
        }
    }

    public class StatusArgs : EventArgs
    {
        public TF_LeaseStatus Status { get; set; }
    }

    public class InternetException : TurboFloatException
    {
    }
}
