/*
 * Declares the TurboActivate exception hierarchy. TurboActivateException derives from
 * System.Exception, InternetTimeoutException and InternetTLSException derive from
 * InternetException, and each of the other classes derives from TurboActivateException directly.
 * Catching TurboActivateException therefore catches every class here, and catching
 * InternetException covers both internet subclasses. Each class declares its own private static
 * nint array and a static constructor that calls one setup method once per type.
 */
#nullable disable
using System;

namespace wyDay.TurboActivate
{
	public partial class COMException : TurboActivateException
	{
		private static nint[] scalesetParamValues;

		/// <summary>
		/// This COMException is wyDay.TurboActivate.COMException, not the interop type of the same
		/// name, so code that also imports System.Runtime.InteropServices must qualify the name to
		/// catch this one.
		/// </summary>
		static COMException() => MACTripleDESsetFormat();
	}

	public partial class AccountCanceledException : TurboActivateException
	{
		private static nint[] InheritedObjectAceTypeCreateMessageSink;

		static AccountCanceledException() => DaylightTimeStructsetHostEvidence();
	}

	public partial class PkeyRevokedException : TurboActivateException
	{
		private static nint[] GetCustomAttributePropsQ;

		/// <summary>
		/// If this call throws, each later use of PkeyRevokedException raises
		/// TypeInitializationException instead, so the licensing error it should carry is replaced;
		/// the same holds for every static constructor in this namespace.
		/// </summary>
		static PkeyRevokedException() => getFieldTypeArgRegSetMismatchedKind();
	}

	public partial class PkeyMaxUsedException : TurboActivateException
	{
		private static nint[] TryCodegetPkcs;

		static PkeyMaxUsedException() => GetHeadersManifestHashSize();
	}

	public partial class InternetException : TurboActivateException
	{
		private static nint[] ChannelServicesFileShare;

		/// <summary>
		/// InternetException's static constructor is also reached when an InternetTimeoutException
		/// or InternetTLSException is first created, because their instance constructors chain to
		/// this class's.
		/// </summary>
		static InternetException() => NextLeave();
	}

	public partial class InternetTimeoutException : InternetException
	{
		private static nint[] getIsNestedFamORAssemgetTrackResurrection;

		/// <summary>
		/// The first time an InternetTimeoutException is created, three static constructors run in
		/// turn: this one, then InternetException's, then TurboActivateException's, each as its
		/// type's instance constructor is reached.
		/// </summary>
		static InternetTimeoutException() => GetHRForLastWinErrorEvidenceLockHolder();
	}

	public partial class InternetTLSException : InternetException
	{
		private static nint[] GenerateMaskExternalThreading;

		/// <summary>
		/// Like InternetTimeoutException, the first InternetTLSException created also triggers
		/// InternetException's and then TurboActivateException's static constructors after this
		/// one.
		/// </summary>
		static InternetTLSException() => FileIOPermissionAccessSwitchValueState();
	}

	public partial class InvalidProductKeyException : TurboActivateException
	{
		private static nint[] ZeroFreeCoTaskMemUnicodeStrongNameKeyGen;

		static InvalidProductKeyException() => getIsFaultedBaseBinary();
	}

	public partial class NotActivatedException : TurboActivateException
	{
		private static nint[] ImportParametersbody;

		static NotActivatedException() => EVENTACTIVITYCTRLCREATEIDSoapNmtokens();
	}

	public partial class ProductDetailsException : TurboActivateException
	{
		private static nint[] ResetAbortSecurityState;

		static ProductDetailsException() => GetFileNameWithoutExtensionGetActiveObject();
	}

	public partial class InvalidHandleException : TurboActivateException
	{
		private static nint[] DateMappingUnpinned;

		static InvalidHandleException() => MuiResourceMapEntryCallContextSecurityData();
	}

	public partial class TrialDateCorruptedException : TurboActivateException
	{
		private static nint[] SystemThreadingThreadLocalDebugViewManagedThreadId;

		static TrialDateCorruptedException() => DataPtrRootSetObjectData();
	}

	public partial class TrialExtUsedException : TurboActivateException
	{
		private static nint[] TypeAttributesStreamWriterBufferedDataLost;

		static TrialExtUsedException() => LSATRANSLATEDSIDgetRole();
	}

	public partial class TrialExtExpiredException : TurboActivateException
	{
		private static nint[] AddKeywordEncoderReplacementFallback;

		static TrialExtExpiredException() => ParallelForReplicaTaskTypeLibImporterFlags();
	}

	public partial class DateTimeException : TurboActivateException
	{
		private static nint[] searchOptionArray;

		/// <summary>
		/// DateTimeException here is a class of this namespace, so a catch for it does not catch
		/// framework date or format errors.
		/// </summary>
		static DateTimeException() => HashValueSizeSectionID();
	}

	public partial class PermissionException : TurboActivateException
	{
		private static nint[] NumSpacePrevStack;

		static PermissionException() => DeserializationEventHandlergetCodebase();
	}

	public partial class InvalidFlagsException : TurboActivateException
	{
		private static nint[] NoSetNotPublic;

		static InvalidFlagsException() => PARAMFLAGFOUTgetAddressField();
	}

	public partial class VirtualMachineException : TurboActivateException
	{
		private static nint[] GetFileSystemInfosStringToCoTaskMemAnsi;

		static VirtualMachineException() => TYPELIBATTRCMSSECTIONIDDIRECTORYSECTION();
	}

	public partial class ExtraDataTooLongException : TurboActivateException
	{
		private static nint[] DestroyScoutCrossAppDomainSink;

		static ExtraDataTooLongException() => DenyChildAttachsetLabel();
	}

	public partial class InvalidArgsException : TurboActivateException
	{
		private static nint[] AbsentOriginSchemeGetData;

		static InvalidArgsException() => IExpandoSoapMessageSurrogate();
	}

	public partial class TurboFloatKeyException : TurboActivateException
	{
		private static nint[] setPercentPositivePatternInteropXmlTypeEntry;

		static TurboFloatKeyException() => EventItfInfoFieldBuilder();
	}

	public partial class NoMoreDeactivationsException : TurboActivateException
	{
		private static nint[] LegalKeySizesE;

		static NoMoreDeactivationsException() => CancelFullGCNotificationInsufficientMemoryException();
	}

	public partial class EnableNetworkAdaptersException : TurboActivateException
	{
		private static nint[] DecoderDeploymentFlags;

		static EnableNetworkAdaptersException() => getAssemblyIsPrivateCLAIMSECURITYATTRIBUTEOCTETSTRINGVALUE();
	}

	public partial class AlreadyActivatedException : TurboActivateException
	{
		private static nint[] USleep;

		static AlreadyActivatedException() => SetExceptionsgetIsDiscretionaryAclCanonical();
	}

	public partial class AlreadyVerifiedTrialException : TurboActivateException
	{
		private static nint[] getEventNameCompareOptions;

		static AlreadyVerifiedTrialException() => SetByteCMSTIMEUNITTYPE();
	}

	public partial class TrialExpiredException : TurboActivateException
	{
		private static nint[] TKINDMODULELastIndexOf;

		static TrialExpiredException() => getNumberDecimalSeparatorgetNamespaceName();
	}

	public partial class NoMoreTrialsAllowedException : TurboActivateException
	{
		private static nint[] DestroyStructuregetOpcode;

		static NoMoreTrialsAllowedException() => RevertAssertAddClaims();
	}

	public partial class MustSpecifyTrialTypeException : TurboActivateException
	{
		private static nint[] getOwnerThreadIDSetImplementationFlags;

		static MustSpecifyTrialTypeException() => GetNextSelectorDoFixups();
	}

	public partial class BrokenWMIException : TurboActivateException
	{
		private static nint[] GetCurrentsetApartmentState;

		static BrokenWMIException() => getMayLeakOnAbortAccountComputersSid();
	}

	public partial class MustUseTrialException : TurboActivateException
	{
		private static nint[] SynchronizedQueuegetIsJITTrackingEnabled;

		static MustUseTrialException() => GuaranteesGetObjRefForProxy();
	}

	public partial class TurboActivateException : System.Exception
	{
		/// <summary>
		/// Being private and static, this array is held once for the base type and is not reachable
		/// from subclasses; each subclass keeps its own separate array.
		/// </summary>
		private static nint[] LastNodeTypeProfileOptimization;

		/// <summary>
		/// Runs once per type, before the first instance of TurboActivateException or of any
		/// subclass finishes construction. When a subclass is created first, that subclass's static
		/// constructor runs before this one.
		/// </summary>
		static TurboActivateException() => getTotalMinutesgetRng();
	}
}
