/*
 * Holds a provider's name, folder path and icon resource, the same three values that the
 * CloudDrive constructor takes.
 */
namespace IBusinessLogic.Entities.Storage;

public class CloudProviderInfo
{
    public string Name { get; set; }
    public string Path { get; set; }
    public string IconResource { get; set; }

    public CloudProviderInfo(string name, string path, string iconResource)
    {
        Name = name;
        Path = path;
        IconResource = iconResource;
    }
}
