/*
 * Reads six named registry values, each with its own fallback literal, chosen by a setting detail
 * compared after invariant upper-casing, but accepts writes only for Port. Each method rejects a
 * blank detail first. Unknown details go to ThrowArgumentException, and the trailing return runs
 * only if that call comes back.
 */
namespace OffShootSettings.Setting
{
    internal class MediaEngine : SpecificSettingBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpperInvariant())
            {
                case "PORT":
                    // Port is type-checked before the fallback 43343 is converted to T, so that
                    // conversion runs only after the check has returned.
                    base.ValidateIsOfType<T>(typeof(int));
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(43343, typeof(T)), "Port");

                case "NUMBEROFSTILLS":
                    // These reads have no type check, so the literal is converted to whatever T
                    // the caller asks for; for example, T=string turns the fallback 3 into "3".
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(3, typeof(T)), "NumberOfStills");

                case "OFFSETSTILLS":
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(5, typeof(T)), "OffsetStills");

                case "STILLRESOLUTION":
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(1024, typeof(T)), "StillResolution");

                case "STILLFORMAT":
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType("jpg", typeof(T)), "StillFormat");

                case "CLEARCACHE":
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(true, typeof(T)), "ClearCache");

                default:
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");

                    return (T)Convert.ChangeType(string.Empty, typeof(T));
            }
        }

        public override void SetValue<T>(T newValue, string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            if (settingDetail.ToUpperInvariant() == "PORT")
            {
                base.ValidateIsOfType<T>(typeof(int));
                base.SetRegistryKeyValue<T>(newValue, "Port");
                return;
            }

            ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
        }
    }
}
