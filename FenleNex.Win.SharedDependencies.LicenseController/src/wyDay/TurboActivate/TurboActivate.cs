
/*
 * Declares the trial callback delegate plus the result, flag and status enums used by activation.
 */
namespace wyDay.TurboActivate
{
    public delegate void TrialCallbackHandler(object sender, StatusArgs e);

    public enum IsGenuineResult : int
    {
        Genuine = 0,
        GenuineFeaturesChanged = 1,
        NotGenuine = 2,
        NotGenuineInVM = 3,
        InternetError = 4
    };

    [Flags]
    public enum TA_DateCheckFlags : uint
    {
        TA_HAS_NOT_EXPIRED = 0x00000001,
    }

    /// <summary>
    /// Bit flags combine by OR, e.g. TA_USER | TA_VERIFIED_TRIAL is 0x22.
    /// </summary>
    [Flags]
    public enum TA_Flags : uint
    {
        TA_SYSTEM = 0x00000001,
        TA_USER = 0x00000002,
        TA_DISALLOW_VM = 0x00000004,
        TA_UNVERIFIED_TRIAL = 0x00000010,
        TA_VERIFIED_TRIAL = 0x00000020
    }

    /// <summary>
    /// Implicit values: TA_CB_EXPIRED is 0, TA_CB_EXPIRED_FRAUD is 1.
    /// </summary>
    public enum TA_TrialStatus : uint { TA_CB_EXPIRED, TA_CB_EXPIRED_FRAUD };
}
