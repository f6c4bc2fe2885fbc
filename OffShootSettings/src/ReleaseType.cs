/*
 * Reports a release type that is fixed in code rather than read from the registry: GetValue
 * returns it either as ReleaseTypeEnum or as its name string, and SetValue always throws
 * NotImplementedException.
 */
using FenleNex.Win.SharedDependencies.UpdateController.Types;

namespace OffShootSettings.Setting
{
    internal class ReleaseType : SpecificSettingBase
    {
        /// <summary>
        /// Readonly and set when the object is built; no member here changes it.
        /// </summary>
        private readonly ReleaseTypeEnum _releaseType = (ReleaseTypeEnum)2;

        public override T GetValue<T>()
        {
            if (typeof(T).Equals(typeof(ReleaseTypeEnum)))
            {
                return (T)Convert.ChangeType(_releaseType, typeof(T));
            }

            if (typeof(T).Equals(typeof(string)))
            {
                string value = null;

                // Only the underlying values 0 to 2 are turned into text. Any other value reaches
                // ThrowNotSupportedException, which always throws, so a null value is never
                // converted and returned.
                if ((int)_releaseType >= 0 && (int)_releaseType <= 2)
                {
                    value = _releaseType.ToString();
                }
                else
                {
                    ThrowNotSupportedException();
                }

                return (T)Convert.ChangeType(value, typeof(T));
            }

            throw new NotSupportedException($"This setting does not support type: {typeof(T)}");
        }

        private void ThrowNotSupportedException()
        {
            throw new NotSupportedException($"This setting does not support ReleaseTypeEnum: {_releaseType}");
        }

        public override void SetValue<T>(T beta)
        {
            throw new System.NotImplementedException("This type can only be set hard coded");
        }
    }
}
