// Stand-in for wyDay's TurboActivate .NET wrapper (class wyDay.TurboActivate.TurboActivate), which calls the native
// TurboActivate licence library and the LimeLM activation servers. Neither can be had here, so this stand-in always
// refuses: nothing is activated, no product key is accepted, no trial is started and nothing can be deactivated.
// Only the members that the licence managers call are here.
using System;

namespace wyDay.TurboActivate
{
    public class TurboActivate
    {
        private readonly string _versionGuid;

        public TurboActivate(string vGUID, string pdetsFilename = null)
        {
            _versionGuid = vGUID;
        }

        /// <summary>
        /// Raised by the library when a verified trial expires; the stand-in never starts a trial, so it never fires.
        /// </summary>
        public event TrialCallbackHandler TrialChange;

        public IsGenuineResult IsGenuine(uint daysBetweenChecks, uint graceDaysOnInetErr, bool skipOffline = false, bool offlineShowInetErr = false)
        {
            return IsGenuineResult.NotGenuine;
        }

        public IsGenuineResult IsGenuine()
        {
            return IsGenuineResult.NotGenuine;
        }

        public bool IsActivated()
        {
            return false;
        }

        /// <summary>
        /// No product key is accepted.
        /// </summary>
        public bool CheckAndSavePKey(string productKey, TA_Flags flags = TA_Flags.TA_USER)
        {
            return false;
        }

        public bool IsProductKeyValid()
        {
            return false;
        }

        /// <summary>
        /// No product key has been saved, so there is none to read.
        /// </summary>
        public string GetPKey()
        {
            throw new InvalidProductKeyException();
        }

        public void Activate(string extraData = null)
        {
            throw new InvalidProductKeyException();
        }

        public void ActivateFromFile(string filename)
        {
            throw new InvalidProductKeyException();
        }

        public void ActivationRequestToFile(string filename, string extraData = null)
        {
            throw new InvalidProductKeyException();
        }

        public void Deactivate(bool eraseProductKey = false)
        {
            throw new NotActivatedException();
        }

        public void DeactivationRequestToFile(string filename, bool eraseProductKey)
        {
            throw new NotActivatedException();
        }

        public void UseTrial(TA_Flags flags = TA_Flags.TA_USER, string extraData = null)
        {
            throw new NoMoreTrialsAllowedException();
        }

        public uint TrialDaysLeft(TA_Flags useTrialFlags = TA_Flags.TA_USER)
        {
            return 0;
        }

        public string GetFeatureValue(string featureName)
        {
            throw new NotActivatedException();
        }

        public bool IsDateValid(string date_time, TA_DateCheckFlags flags)
        {
            return false;
        }
    }
}
