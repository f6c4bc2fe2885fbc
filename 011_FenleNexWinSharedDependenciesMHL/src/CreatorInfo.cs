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
        /// Tool and Authors start non-null, so callers can fill them in without null checks.
        /// </summary>
        public CreatorInfo()
        {
            Tool = new Tool();
            Authors = new List<Author>();
        }

        public CreatorInfo(string name, string version, string hostName, string location = null, string comment = null) : this()
        {
            // The creation time is stamped in UTC when this object is built.
            this.CreationDate = DateTime.UtcNow;
            this.Tool.Name = name;
            this.Tool.Version = version;
            this.HostName = hostName;
            this.Location = location;
            this.Comment = comment;
        }
    
    }
}
