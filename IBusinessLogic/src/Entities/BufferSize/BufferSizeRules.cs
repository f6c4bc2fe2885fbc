/*
 * Picks a buffer size for a file size from one of two ascending threshold tables loaded from JSON;
 * UseCache selects the table and is not serialized.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;


namespace IBusinessLogic.Entities.BufferSize
{
    [Serializable]
    public class BufferSizeRules
    {
        [JsonProperty("cache")]
        public SortedDictionary<long, int> CacheRules;

        [JsonProperty("no_cache")]
        public SortedDictionary<long, int> NoCacheRules;

        [JsonIgnore]
        public bool UseCache { get; set; }

        public BufferSizeRules()
        {
            CacheRules = new SortedDictionary<long, int>();
            NoCacheRules = new SortedDictionary<long, int>();
        }

        public BufferSizeRules(bool useCache)
            : this()
        {
            UseCache = useCache;
        }

        /// <summary>
        /// Uses the value at the largest threshold not above fileSize: rules {0:4, 1000:8} give 4
        /// for 500 and 8 for 5000. Below all thresholds the first entry applies, and an empty table
        /// returns a fixed default.
        /// </summary>
        public int GetOptimalBufferSize(long fileSize)
        {
            if (UseCache)
            {
                if (CacheRules.Count == 0) return 16777216;
                var result = CacheRules.Where(kvp => kvp.Key <= fileSize).LastOrDefault();
                if (!result.Equals(default(KeyValuePair<long,int>))) return result.Value;

                return CacheRules.First().Value;
            }

            if (NoCacheRules.Count == 0) return 33554432;

            var givenSize = NoCacheRules.Where(kvp => kvp.Key <= fileSize).LastOrDefault();
            if (!givenSize.Equals(default(KeyValuePair<long, int>))) return givenSize.Value;

            return NoCacheRules.First().Value;
        }
    }
}
