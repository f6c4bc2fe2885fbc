/*
 * Maps eleven report-related setting details to registry values of the same name. Five are strings
 * (Logo, Title, Note, StillFormat, LutFile), two are booleans (Media,
 * Rec709ColorConversionEnabled) and four are ints (NumberOfStills, OffsetFirstStill,
 * StillResolution, Concurrency). Reads accept any T and convert a per-value fallback literal to
 * it, and writes check T per value. Deletes cover only Logo, Title, Note and Media; every other
 * detail, including the rest of the eleven, goes to ThrowArgumentException. All three methods
 * reject a blank detail before matching.
 */
namespace OffShootSettings.Setting
{
    internal class Reporting : SpecificSettingBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "LOGO":
                    // Read fallbacks are built with Convert.ChangeType before the base call, so
                    // the requested T must accept the literal: T=int with the "jpg" fallback of
                    // StillFormat fails in that conversion, while T=string with the 320 of
                    // StillResolution gives "320".
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "Logo");

                case "TITLE":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "Title");

                case "NOTE":
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "Note");

                case "MEDIA":
                    // Media and Rec709ColorConversionEnabled are the two booleans here, and both
                    // fall back to true.
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(true, typeof(T)), "Media");

                case "NUMBEROFSTILLS":
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(1, typeof(T)), "NumberOfStills");

                case "OFFSETFIRSTSTILL":
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(0, typeof(T)), "OffsetFirstStill");

                case "STILLRESOLUTION":
                    // StillResolution falls back to 320 here, whereas the same-named detail in
                    // MediaEngine uses 1024, so the two classes do not share a fallback.
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(320, typeof(T)), "StillResolution");

                case "STILLFORMAT":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType("jpg", typeof(T)), "StillFormat");

                case "LUTFILE":
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), "LutFile");

                case "REC709COLORCONVERSIONENABLED":
                    return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(true, typeof(T)), "Rec709ColorConversionEnabled");

                case "CONCURRENCY":
                    return base.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(0, typeof(T)), "Concurrency");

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

            switch (settingDetail.ToUpper())
            {
                case "LOGO":
                    // Each write checks T before calling SetRegistryKeyValue. Most cases use
                    // ValidateIsOfType with the exact type, while StillFormat, LutFile and
                    // Rec709ColorConversionEnabled use the string and boolean validators instead.
                    base.ValidateIsOfType<T>(typeof(string));
                    base.SetRegistryKeyValue<T>(newValue, "Logo");
                    return;

                case "TITLE":
                    base.ValidateIsOfType<T>(typeof(string));
                    base.SetRegistryKeyValue<T>(newValue, "Title");
                    return;

                case "NOTE":
                    base.ValidateIsOfType<T>(typeof(string));
                    base.SetRegistryKeyValue<T>(newValue, "Note");
                    return;

                case "MEDIA":
                    base.ValidateIsOfType<T>(typeof(bool));
                    base.SetRegistryKeyValue<T>(newValue, "Media");
                    return;

                case "NUMBEROFSTILLS":
                    base.ValidateIsOfType<T>(typeof(int));
                    base.SetRegistryKeyValue<T>(newValue, "NumberOfStills");
                    return;

                case "OFFSETFIRSTSTILL":
                    base.ValidateIsOfType<T>(typeof(int));
                    base.SetRegistryKeyValue<T>(newValue, "OffsetFirstStill");
                    return;

                case "STILLRESOLUTION":
                    base.ValidateIsOfType<T>(typeof(int));
                    base.SetRegistryKeyValue<T>(newValue, "StillResolution");
                    return;

                case "STILLFORMAT":
                    base.ValidateIsString<T>();
                    base.SetRegistryKeyValue<T>(newValue, "StillFormat");
                    return;

                case "LUTFILE":
                    // Only this case passes newValue to the string validator; StillFormat calls
                    // the overload that inspects T alone.
                    base.ValidateIsString<T>(newValue);
                    base.SetRegistryKeyValue<T>(newValue, "LutFile");
                    return;

                case "REC709COLORCONVERSIONENABLED":
                    base.ValidateIsBoolean<T>();
                    base.SetRegistryKeyValue<T>(newValue, "Rec709ColorConversionEnabled");
                    return;

                case "CONCURRENCY":
                    base.ValidateIsOfType<T>(typeof(int));
                    base.SetRegistryKeyValue<T>(newValue, "Concurrency");
                    return;

                default:
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    // After an unknown detail the method returns without writing anything, if
                    // ThrowArgumentException comes back.
                    return;
            }
        }

        public override void DeleteValue(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "LOGO":
                    DeleteRegistryKeyValue("Logo");
                    return;

                case "TITLE":
                    DeleteRegistryKeyValue("Title");
                    return;

                case "NOTE":
                    DeleteRegistryKeyValue("Note");
                    return;

                case "MEDIA":
                    DeleteRegistryKeyValue("Media");
                    return;

                default:
                    // StillFormat, LutFile, NumberOfStills, OffsetFirstStill, StillResolution,
                    // Rec709ColorConversionEnabled and Concurrency also land here, since this
                    // method can delete only four values.
                    ThrowArgumentException($"Setting Detail: {settingDetail} does not exists");
                    return;
            }
        }
    }
}
