using System;
using System.Linq;
using System.Security.Cryptography;

namespace FenleNex.Win.SharedDependencies.Utilities.Guids
{
    public static class GuidHelper
    {
        /// <summary>
        /// Makes one identifier from several, the same each time for the same identifiers in the
        /// same order (e.g. a source and a destination give the identifier of their transfer).
        /// </summary>
        public static Guid CombineGuids(this Guid guid, params Guid[] guids)
        {
            var bytes = new[] { guid }.Concat(guids).SelectMany(g => g.ToByteArray()).ToArray();
            return new Guid(MD5.HashData(bytes));
        }
    }
}
