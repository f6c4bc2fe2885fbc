/*
 * Describes who and what created a manifest: the tool name and version, host, authors, location,
 * comment and a creation time.
 */
namespace FenleNex.Win.SharedDependencies.MHL
{
    public class CreatorInfo 
    {
        public DateTime CreationDate { get; set; }
        public string HostName { get; set; }
        public Tool Tool { get; set; }
        public List<Author> Authors { get; set; }
        public string Location { get; set; }
        public string Comment { get; set; }

        /// <summary>
        /// Tool and Authors start non-null, so callers can set tool fields and add authors without
        /// null checks. The overloaded constructor relies on this through this().
        /// </summary>
        public CreatorInfo()
        {
            Tool = new Tool();
            Authors = new List<Author>();
        }

        public CreatorInfo(string appName, string appVersion, string host, string location = null, string comment = null) : this()
        {
            // The creation time is taken in UTC at the moment this constructor runs.
            this.CreationDate = DateTime.UtcNow;
            this.Tool.Name = appName;
            this.Tool.Version = appVersion;
            this.HostName = host;
            this.Location = location;
            this.Comment = comment;
        }
    
    }
}
