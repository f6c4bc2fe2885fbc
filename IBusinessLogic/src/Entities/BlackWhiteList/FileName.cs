/*
 * Wraps one file name for black- or whitelist entries; null, empty or whitespace-only input throws
 * ArgumentException, and otherwise Value keeps it unchanged.
 */
using System;
namespace IBusinessLogic.Entities.BlackWhiteList
{
    public class FileName : IBlackList, IBlackWhiteList, IWhiteList
    {

        public FileName(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentException("The provided filename may not be empty");
            }
            this.Value = filename;
        }

        public string Value { get; private set; }
    }
}
