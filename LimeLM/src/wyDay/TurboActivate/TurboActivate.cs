using System;

namespace wyDay.TurboActivate
{
    /// <summary>
    /// Declared order gives the values: Genuine 0, GenuineFeaturesChanged 1, NotGenuine 2,
    /// NotGenuineInVM 3, InternetError 4. Reordering changes how stored or passed integers are
    /// read.
    /// </summary>
    public enum IsGenuineResult : int
    {
        /// <summary>
        /// Genuine.
        /// </summary>
        Genuine,
        
        /// <summary>
        /// Only for Key Activations. The product is genuine but the features have changed on the server
        /// </summary>
		GenuineFeaturesChanged,

        /// <summary>
        /// Key or Online not valid.
        /// </summary>
        NotGenuine,

        /// <summary>
        /// Not Genuine in VM.
        /// </summary>
        NotGenuineInVM,

        /// <summary>
        /// Internet error.
        /// </summary>
        InternetError
    }

    /// <summary>
    /// Flags enum with a single bit, 0x0001; further checks must take distinct powers of two.
    /// </summary>
    [Flags]
    public enum TA_DateCheckFlags : uint
    {
        /// <summary>
        /// TA_HAS_NOT_EXPIRED: Gives the result of the check if the computer's date has been tampered with or expired.
        /// </summary>
        TA_HAS_NOT_EXPIRED = 0x0001,
    }

    /// <summary>
    /// Bits combine, e.g. TA_USER with TA_DISALLOW_VM gives 0x0006. Bit 0x0008 is unassigned, so
    /// the trial flags start at 0x0010.
    /// </summary>
    [Flags]
    public enum TA_Flags : uint
    {
        /// <summary>
        /// TA_SYSTEM: System wide activation.
        /// </summary>
        TA_SYSTEM = 0x0001,

        /// <summary>
        /// TA_USER: User activation.
        /// </summary>
        TA_USER = 0x0002,

        /// <summary>
        /// TA_DISALLOW_VM: Disallow virtual machine activations.
        /// </summary>
        TA_DISALLOW_VM = 0x0004,

        /// <summary>
        /// TA_UNVERIFIED_TRIAL: Trial not connected to LimeLM yet but able to activate.
        /// </summary>
        TA_UNVERIFIED_TRIAL = 0x0010,

        /// <summary>
        /// TA_VERIFIED_TRIAL: Trial connected to LimeLM (are removed if calling ActivateLicenseKey, so if calling TA trial is gone).
        /// </summary>
        TA_VERIFIED_TRIAL = 0x0020
    }

    /// <summary>
    /// TA_CB_EXPIRED is fixed at 0 and TA_CB_EXPIRED_FRAUD follows as 1.
    /// </summary>
    public enum TA_TrialStatus : uint
    {
        TA_CB_EXPIRED = 0,
        TA_CB_EXPIRED_FRAUD
    }

    /// <summary>
    /// Signature for trial status callbacks; the sender is whatever raises the callback.
    /// </summary>
    public delegate void TrialCallbackHandler(object sender, StatusArgs e);
}
