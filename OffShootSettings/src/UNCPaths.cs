namespace OffShootSettings.Setting;

//<summary>
//This is the class responsible for the unc path settings
//<summary>
public class UNCPaths : SpecificSettingBase
{
    //This is the function that gets the UNC paths
    public override T GetValue<T>()
    {
        //validates what type the argument is before sending one through
        ValidateIsOfType<T>(typeof(string));
        // The empty string is converted to T to serve as the default when nothing is stored.
        return GetRegistryValue((T)Convert.ChangeType(string.Empty, typeof(T)));
    }

    //This function handles updating the UNC path value
    public override void SetValue<T>(T newValue)
    {
        //validates that the value is a string
        ValidateIsString<T>();
        SetRegistryKeyValue(newValue);
    }

    //Function that deletes the value in the registry

    public override void DeleteValue()
    {
        // The value is only deleted when it exists.
        DeleteRegistryKeyValue();
    }
}
