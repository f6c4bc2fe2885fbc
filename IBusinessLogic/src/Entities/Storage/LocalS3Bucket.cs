/*
 * Holds connection details for an S3-compatible bucket, plus its credentials. The provider type
 * decides whether path-style addressing is used. The access key and secret are left out when
 * Newtonsoft.Json serializes the object.
 */
using System;
using Resources.Types;

namespace IBusinessLogic.Entities.Storage
{
    public class LocalS3Bucket
    {
        public string Id { get; set; }
        public string Address { get; set; }
        public string Region { get; set; }
        public string Location { get; set; }
        public string OptionalPath { get; set; }
        public string Label { get; set; }

        public bool UsePathStyle
        {
            get
            {
                // StorageGRID and MinIO yield true; every other provider value yields false.
                return S3Provider switch
                {
                    S3ProviderType.StorageGRID => true,
                    S3ProviderType.MinIO => true,
                    _ => false
                };
            }
        }

        public S3ProviderType S3Provider { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string AccessKey { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string Secret { get; set; }

        public LocalS3Bucket() { }

        public LocalS3Bucket(string id, string address, string location, string optionalPath, string label, string accessKey, string secret, string region = null)
        {
            // A null id is replaced by "S3Bucket_" followed by a fresh GUID. S3Provider is not set
            // here, so it keeps the enum's default value.
            Id = id ?? $"S3Bucket_{Guid.NewGuid()}";
            Address = address;
            Location = location;
            OptionalPath = optionalPath;
            Label = label;
            AccessKey = accessKey;
            Secret = secret;
            Region = region;
        }
    }
}
