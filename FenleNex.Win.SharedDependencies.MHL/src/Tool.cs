namespace FenleNex.Win.SharedDependencies.MHL
{
    /// <summary>
    /// Filled from the appName and appVersion arguments of CreatorInfo's constructor.
    /// </summary>
    public class Tool
    {
        public string Name { get; set; }
        public string Version { get; set; }

    }
}
