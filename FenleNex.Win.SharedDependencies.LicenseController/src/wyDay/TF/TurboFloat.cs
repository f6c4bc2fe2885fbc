
/*
 * Declares the lease callback delegate plus the flag and status enums for floating licensing.
 */
namespace wyDay.TF
{
    public delegate void LeaseCallbackHandler(object sender, StatusArgs e);

    /// <summary>
    /// Members are single bits and combine by OR, e.g. TF_USER | TF_REQUEST_OVER_HTTPS is 6.
    /// </summary>
    [Flags]
    public enum TF_Flags : uint
    {
        TF_SYSTEM = 0x00000001,
        TF_USER = 0x00000002,
        TF_REQUEST_OVER_HTTPS = 0x00000004
    }

    [Flags]
    public enum TF_DateCheckFlags : uint
    {
        TF_HAS_NOT_EXPIRED = 0x00000001
    }

    public enum TF_LeaseStatus : uint { TF_CB_EXPIRED, TF_CB_EXPIRED_INET, TF_CB_FEATURES_CHANGED, TF_CB_LEASE_DROPPED, TF_CB_LEASE_DROPPED_SLEEP, TF_CB_LEASE_REGAINED };
}
