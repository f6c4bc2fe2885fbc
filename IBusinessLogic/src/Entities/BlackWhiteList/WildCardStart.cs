/*
 * Blacklist wildcard entry; blank input throws, and unlike WildCardEnd the text is stored as
 * given, asterisks included.
 */
using System;
namespace IBusinessLogic.Entities.BlackWhiteList
{
    public class WildCardStart : IBlackList, IBlackWhiteList
    {
        public WildCardStart(string wildCard)
        {
            if (string.IsNullOrWhiteSpace(wildCard))
            {
                throw new ArgumentException("The provided wild card may not be empty");
            }
            this.Value = wildCard;
        }

        public string Value { get; private set; }
    }
}
