using System;
using OffShootSettings;
using Resources.Types;

namespace LimeLM
{
    /// <summary>
    /// Class containing LIME license information.
    /// The property setters modify the entries in the <see cref="SettingProvider.Instance">LIME settings</see> so that the license information will be immediately available to anyone having an access to those settings.
    /// </summary>
    public class LimeLicenseInformation
    {
        /// <summary>
        /// ProductKey of contained in the license. Can be <c>null</c> if this license doesn't require a product key, e.g. <see cref="LicenseState.LS_DEMO"/>, in which case it equlas <see cref="string.Empty"/>.
        /// </summary>
        public string ProductKey { get; set; }
        /// <summary>
        /// User's email, as it was associated with the license.
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// User's first name, as it was associated with the license.
        /// </summary>
        public string FirstName { get; set; }
        /// <summary>
        /// User's last name, as it was associated with the license.
        /// </summary>
        public string LastName { get; set; }
        /// <summary>
        /// User-friendly license type description.
        /// </summary>
        public string LicenseTypeDescription { get; set; }
        /// <summary>
        /// Identifier of the license type.
        /// </summary>
        public int LicenseTypeId { get; set; }
        /// <summary>
        /// Number of seats provided by this license.
        /// </summary>
        public int Seats { get; set; }
        /// <summary>
        /// Duration of this licence, in days.
        /// </summary>
        public int Validity { get; set; }
        /// <summary>
        /// Date until which the license is valid. May be <c>null</c>.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }
        /// <summary>
        /// Until these dates the customer is entitled for product updates. May be <c>null</c>.
        /// </summary>
        public DateTime? UpdatesUntil { get; set; }
        /// <summary>
        /// API key, unique to this license.
        /// </summary>
        public string ApiKey { get; set; }
        public string[] ClosedBeta { get; set; }
        public string UserMessage { get; set; }
        public string LimeErrorDescription { get; set; }
        public LimeError Error { get; set; }
        public string[] Features { get; set; }
        public bool Pro { get; set; }

        public PaidUpdatesState PaidUpdatesState
        {
            get => _paidUpdatesState;
            set
            {
                // The settings are written and the mode is switched only on an actual change, so
                // assigning the same state again has no side effects.
                if (value != _paidUpdatesState)
                {
                    _paidUpdatesState = value;
                    SettingProvider.Instance.PaidUpdatesState = value;
                    SetHedgeMode(value);
                }
            }
        }
        private PaidUpdatesState _paidUpdatesState;

        public LicenseState LicenseState
        {
            get => _licenseState;
            set
            {
                if (value != _licenseState)
                {
                    _licenseState = value;
                    // The backing field is updated before the settings, and the mode switch comes
                    // last. Because of that order, the hedge mode applied is the one for the state
                    // just stored.
                    SettingProvider.Instance.LicenseState = value;
                    SetHedgeMode(value);
                }
            }
        }
        private LicenseState _licenseState;

        public SoftActivationState SoftActivationState
        {
            get => _softActivationState;
            set
            {
                if (value != _softActivationState)
                {
                    _softActivationState = value;
                    // Unlike the other two states, this one never changes the hedge mode or the
                    // licence type.
                    SettingProvider.Instance.SoftActivationState = value;
                }
            }
        }
        private SoftActivationState _softActivationState;

        /// <summary>
        /// Only a terminated licence changes the hedge mode. Every other paid-updates state leaves
        /// the current mode as it is.
        /// </summary>
        private void SetHedgeMode(PaidUpdatesState value)
        {
            switch (value)
            {
                case PaidUpdatesState.PUS_LICENSE_TERMINATED:
                    SettingProvider.Instance.HedgeMode = HedgeMode.HM_Clouds;
                    break;
            }
        }

        /// <summary>
        /// States not listed here leave both HedgeMode and LicenseType unchanged. Expired states
        /// change only the hedge mode and keep the current licence type.
        /// </summary>
        private void SetHedgeMode(LicenseState value)
        {
            switch (value)
            {
                case LicenseState.LS_INVALID:
                case LicenseState.LS_TERMINATED:
                case LicenseState.LS_WEB_ACTIVATION_REQUIRED:
                case LicenseState.LS_OUT_OF_SEATS:
                case LicenseState.LS_TRIAL_AVAILABLE:
                case LicenseState.LS_DEMO:
                case LicenseState.LS_TOO_SOON_FOR_TRIAL:
                    SettingProvider.Instance.HedgeMode = HedgeMode.HM_Clouds;
                    SettingProvider.Instance.LicenseType = LicenseType.LT_DEMO;
                    break;
                case LicenseState.LS_TRIAL_EXPIRED:
                case LicenseState.LS_EXPIRED:
                    SettingProvider.Instance.HedgeMode = HedgeMode.HM_Relief;
                    break;
                case LicenseState.LS_TRIAL_SUSPICIOUS:
                case LicenseState.LS_SUSPICIOUS:
                    SettingProvider.Instance.HedgeMode = HedgeMode.HM_Relief;
                    SettingProvider.Instance.LicenseType = LicenseType.LT_RESTRICTED;
                    break;
            }
        }

        public int _trialDaysLeft;

        public int TrialDaysLeft
        {
            get => _trialDaysLeft;
            set
            {
                if (value != _trialDaysLeft)
                {
                    _trialDaysLeft = value;
                    // The setting is written only when the value changes. Writing to
                    // _trialDaysLeft directly skips the settings update.
                    SettingProvider.Instance.TrialDaysLeft = value;
                }
            }
        }

        public int DaysUntilExpired
        {
            get
            {
                if (ExpirationDate.HasValue)
                {
                    // DateTime subtraction ignores Kind, so ExpirationDate is treated as UTC.
                    // Partial days round up: 2.5 days left gives 3 and 1.2 gives 2. Anything under
                    // one day but still in the future gives 0, and a past date gives -1.
                    double utcDaysLeft = (ExpirationDate.Value - DateTime.UtcNow).TotalDays;
                    if (utcDaysLeft > 1.0)
                        return ((int) utcDaysLeft) + 1;
                    if (utcDaysLeft > 0.0 && utcDaysLeft < 1.0)
                        return 0;
                    return -1;
                }
                // With no expiration date the result is -1, the same as an expired licence.
                return -1;
            }
        }

        public int DaysWithUpdates
        {
            get
            {
                if (UpdatesUntil.HasValue)
                {
                    // The rounding here matches DaysUntilExpired: 2.5 days gives 3, 0.4 gives 0
                    // and a past date gives -1.
                    double utcDaysLeft = (UpdatesUntil.Value - DateTime.UtcNow).TotalDays;
                    if (utcDaysLeft > 1.0)
                        return ((int) utcDaysLeft) + 1;
                    if (utcDaysLeft > 0.0 && utcDaysLeft < 1.0)
                        return 0;
                    return -1;
                }
                // With no UpdatesUntil date the result is 999 rather than -1, so a missing date
                // reads as a long update entitlement.
                return 999;
            }
        }

        /// <summary>
        /// Each setter writes only when the value differs from its backing field, and those fields
        /// start at the enum's default. If an assigned value equals that default, nothing reaches
        /// the settings and no hedge mode is applied for it.
        /// </summary>
        public LimeLicenseInformation()
        {
            LicenseState = LicenseState.LS_INVALID;
            PaidUpdatesState = PaidUpdatesState.PUS_MAINTENANCE;
            SoftActivationState = SoftActivationState.SAS_INACTIVE;
        }
    }
}
