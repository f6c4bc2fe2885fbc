/*
 * Wraps one folder name for blacklist entries only, since it does not implement IWhiteList; blank
 * input throws ArgumentException.
 */
using System;
namespace IBusinessLogic.Entities.BlackWhiteList
{
    public class FolderName : IBlackList,IBlackWhiteList
    {

        public FolderName(string foldername)
        {
            if (string.IsNullOrWhiteSpace(foldername))
            {
                throw new ArgumentException("The provided foldername may not be empty");
            }
            this.Value = foldername;
        }

        public string Value { get; private set; }
    }
}
