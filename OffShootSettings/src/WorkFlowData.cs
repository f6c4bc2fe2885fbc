namespace OffShootSettings.Setting;

//This is the class responsible for workflow data
internal class WorkFlowData : SpecificSettingKeyBase
{
    #region Interface Implementation

    //this is the function that gets the workflow data
    public override T GetValue<T>(string settingDetail)
    {
        // A blank detail name would address the key's default value, so it is rejected.
        if (string.IsNullOrWhiteSpace(settingDetail))
            throw new ArgumentException("The provided string is empty");

        return GetRegistryValueSpecialization((T)Convert.ChangeType(string.Empty, typeof(T)), settingDetail);
    }

    //This is the function that sets the workflow data
    public override void SetValue<T>(T newValue, string settingDetail)
    {
        if (string.IsNullOrWhiteSpace(settingDetail))
            throw new ArgumentException("The provided string is empty");

        ValidateIsOfType<T>(typeof(string));

        // A null value is stored as an empty string, so reading it back gives the same result as
        // reading a missing value.
        if (newValue == null)
            SetRegistryKeyValue(String.Empty, settingDetail);
        else
            SetRegistryKeyValue(newValue.ToString(), settingDetail);
    }
    #endregion
}
