/*
 * Treats two whitelist filters as equal when their Value strings match exactly, case-sensitive and
 * regardless of filter kind, so the merged codec filter set drops duplicates.
 */
using System.Collections.Generic;

using IBusinessLogic.Entities.BlackWhiteList;

namespace MediaEngine
{
    public class WhiteListComparer: EqualityComparer<IWhiteList>
    {
        private IEqualityComparer<string> comparer = EqualityComparer<string>.Default;

        public override bool Equals(IWhiteList left, IWhiteList right)
        {
            return comparer.Equals(left.Value, right.Value);
        }

        public override int GetHashCode(IWhiteList whiteList)
        {
            return comparer.GetHashCode(whiteList.Value);
        }
    }
}
