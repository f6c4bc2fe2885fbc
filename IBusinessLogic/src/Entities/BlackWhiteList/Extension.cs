/*
 * Wraps one extension for black- or whitelist entries; null, empty or whitespace-only input throws
 * ArgumentException, and otherwise Value keeps it unchanged.
 */
using System;
namespace IBusinessLogic.Entities.BlackWhiteList
{
    public class Extension : IBlackList, IBlackWhiteList, IWhiteList
    {
        public Extension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                throw new ArgumentException("The provided extension may not be empty");
            }
            this.Value = extension;
        }

        public string Value { get; private set; } 
    }
}
