/*
 * Cloud settings tab view model that adds nothing to its base class.
 */
namespace OffShoot.Settings.Cloud
{
    public class CloudSettingsViewModel:SettingsTabBaseViewModel
    {
        public CloudSettingsViewModel()
        {
        }
    }
}
