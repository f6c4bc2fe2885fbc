/*
 * Blacklist wildcard entry; blank input throws, and leading asterisks are stripped, so *.tmp is
 * stored as .tmp.
 */
using System;
namespace IBusinessLogic.Entities.BlackWhiteList
{
    public class WildCardEnd : IBlackList, IBlackWhiteList 
    {
        public WildCardEnd(string wildCard)
        {
            if (string.IsNullOrWhiteSpace(wildCard))
            {
                throw new ArgumentException("The provided wild card may not be empty");
            }
            this.Value = wildCard.TrimStart('*');
        }

        public string Value { get; private set; }
    }
}
