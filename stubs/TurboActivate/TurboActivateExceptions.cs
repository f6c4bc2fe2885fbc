// Stand-in for the exception types of wyDay's TurboActivate wrapper (FenleNex.Win.SharedDependencies.LicenseController's TurboActivateException.cs carries
// stripped string-hiding code and stays out of the build). Same names and hierarchy; each carries a plain message.
namespace wyDay.TurboActivate
{
    public class TurboActivateException : System.Exception
    {
        /// <summary>
        /// Each exception here carries its own class name as its message, unlike the TurboActivate
        /// wrapper, whose exceptions carry a sentence describing the failure.
        /// </summary>
        public TurboActivateException(string message) : base(message) {}
    }

    public class COMException : TurboActivateException
    {
        public COMException() : base("COMException") {}
    }

    public class AccountCanceledException : TurboActivateException
    {
        public AccountCanceledException() : base("AccountCanceledException") {}
    }

    public class PkeyRevokedException : TurboActivateException
    {
        public PkeyRevokedException() : base("PkeyRevokedException") {}
    }

    public class PkeyMaxUsedException : TurboActivateException
    {
        public PkeyMaxUsedException() : base("PkeyMaxUsedException") {}
    }

    public class InternetException : TurboActivateException
    {
        public InternetException() : base("InternetException") {}

        protected InternetException(string message) : base(message) {}
    }

    public class InternetTimeoutException : InternetException
    {
        public InternetTimeoutException() : base("InternetTimeoutException") {}
    }

    public class InternetTLSException : InternetException
    {
        public InternetTLSException() : base("InternetTLSException") {}
    }

    public class InvalidProductKeyException : TurboActivateException
    {
        public InvalidProductKeyException() : base("InvalidProductKeyException") {}
    }

    public class NotActivatedException : TurboActivateException
    {
        public NotActivatedException() : base("NotActivatedException") {}
    }

    public class ProductDetailsException : TurboActivateException
    {
        public ProductDetailsException() : base("ProductDetailsException") {}
    }

    public class InvalidHandleException : TurboActivateException
    {
        public InvalidHandleException() : base("InvalidHandleException") {}
    }

    public class TrialDateCorruptedException : TurboActivateException
    {
        public TrialDateCorruptedException() : base("TrialDateCorruptedException") {}
    }

    public class TrialExtUsedException : TurboActivateException
    {
        public TrialExtUsedException() : base("TrialExtUsedException") {}
    }

    public class TrialExtExpiredException : TurboActivateException
    {
        public TrialExtExpiredException() : base("TrialExtExpiredException") {}
    }

    public class DateTimeException : TurboActivateException
    {
        public DateTimeException() : base("DateTimeException") {}
    }

    public class PermissionException : TurboActivateException
    {
        public PermissionException() : base("PermissionException") {}
    }

    public class InvalidFlagsException : TurboActivateException
    {
        public InvalidFlagsException() : base("InvalidFlagsException") {}
    }

    public class VirtualMachineException : TurboActivateException
    {
        public VirtualMachineException() : base("VirtualMachineException") {}
    }

    public class ExtraDataTooLongException : TurboActivateException
    {
        public ExtraDataTooLongException() : base("ExtraDataTooLongException") {}
    }

    public class InvalidArgsException : TurboActivateException
    {
        public InvalidArgsException() : base("InvalidArgsException") {}
    }

    public class TurboFloatKeyException : TurboActivateException
    {
        public TurboFloatKeyException() : base("TurboFloatKeyException") {}
    }

    public class NoMoreDeactivationsException : TurboActivateException
    {
        public NoMoreDeactivationsException() : base("NoMoreDeactivationsException") {}
    }

    public class EnableNetworkAdaptersException : TurboActivateException
    {
        public EnableNetworkAdaptersException() : base("EnableNetworkAdaptersException") {}
    }

    public class AlreadyActivatedException : TurboActivateException
    {
        public AlreadyActivatedException() : base("AlreadyActivatedException") {}
    }

    public class AlreadyVerifiedTrialException : TurboActivateException
    {
        public AlreadyVerifiedTrialException() : base("AlreadyVerifiedTrialException") {}
    }

    public class TrialExpiredException : TurboActivateException
    {
        public TrialExpiredException() : base("TrialExpiredException") {}
    }

    public class NoMoreTrialsAllowedException : TurboActivateException
    {
        public NoMoreTrialsAllowedException() : base("NoMoreTrialsAllowedException") {}
    }

    public class MustSpecifyTrialTypeException : TurboActivateException
    {
        public MustSpecifyTrialTypeException() : base("MustSpecifyTrialTypeException") {}
    }

    public class BrokenWMIException : TurboActivateException
    {
        public BrokenWMIException() : base("BrokenWMIException") {}
    }

    public class MustUseTrialException : TurboActivateException
    {
        public MustUseTrialException() : base("MustUseTrialException") {}
    }
}
