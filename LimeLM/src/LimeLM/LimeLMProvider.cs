using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using wyDay.TurboActivate;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using Sentry;
using log4net;
using FenleNex.Win.SharedDependencies.UpdateController;
using System.Net.Http.Headers;
using FenleNex.Win.ConnectController;
using Newtonsoft.Json;

namespace LimeLM
{
	/// <summary>
	/// Interface to LimeLM:
	///     checks a license
	///     request a trial license
	///     activates a license
	///     unlocks the app, deactivates the app
	///     can be used to request a product key to purchase
	/// </summary>
	public interface ILimeLMProvider
	{
		#region checking & updating

		/// <summary>
		/// Is fired when the license has been updated (through a silent check, an activation in the main window, a trial request in the main window)
		/// </summary>
		event EventHandler LicenseOrTrialChangedEvent;

		/// <summary>
		/// Is fired when this activation is deactivated (software)
		/// </summary>
		event EventHandler<DeactivationEventArgs> DeactivatedAlertEvent;

		/// <summary>
		/// Is fired when this activation is deactivated (software + hardware)
		/// </summary>
		event EventHandler<DeactivationEventArgs> DeactivatedEvent;

		#endregion

		/// <summary>
		/// Provides basic current license and trial information.
		/// 
		/// IsTrial = true and IsValid = false => TrialExpired
		/// IsTrial = true and IsValid = true and RemainingDays <= NotifyTrialDays => TrialNotification
		/// IsTrial = true and IsValid = true and RemainingDays > NotifyTrialDays => TrialValid
		/// IsTrial = false and IsValid true => Valid
		/// IsTrial = false and IsValid false => Expired
		/// </summary>
		/// 
		LimeLicenseInformation LicenseInformation { get; }
		/// <summary>
		/// No documentation given; returned by the implementing provider alongside the license
		/// state.
		/// </summary>
		VersionInformation AllowedVersion { get; }

		/// <summary>
		/// Provides validation rules for product key matching
		/// </summary>
		ValidationRule ProductKeyValidation { get; }

		/// <summary>
		/// Starts the background threads for ongoing license check
		/// </summary>
		void CheckLicensePeriodically();

		/// <summary>
		/// Checks for a cached license
		/// NOT in it's own successive action thread, however...
		/// </summary>
		/// <returns>Null if license may not have changed since last call; LicenseInformation if the state may have changed
		/// (including a license becoming invalid, as with expiration or deactivation)</returns>
		Task<LimeLicenseInformation> CheckLicense();

		#region request a trial & activation

		/// <summary>
		/// Registers which mail to use for a trial request, immediately request an EULA version condition. May be used before the window
		/// is opened, in case the setting is set to the settings external to the app, type OffShootSettings.
		/// </summary>
		/// <param name="email"></param>
		void SetTrialMailRequested(string email);

		/// <summary>
		/// Requests a trial anonymously, based on a computer's name.
		/// Affects the current LicenseInformation value
		/// </summary>
		Task<bool> RequestTrial(string email);


		/// <summary>
		/// Clear any current product information, active or offline.
		/// Affects the current LicenseInformation value.
		/// Used to clear the cache license if the one server is down but we still want to test with a new product key.
		/// </summary>
		void ClearLicense();


		/// <summary>
		/// Activate from the MailIn text box (assigned via SetBoundMail). SetBoundMail typically then must have been called with a mail value.
		/// Affects the current LicenseInformation value.
		/// </summary>
		/// <param name="productKey">Optional parameter, otherwise read from MailIn property.
		/// If using the parameter, it shares the current mail, firstname and name registered, which must be pre-registered with SetLicenseData</param>
		Task<bool> ActivateLicense(string productKey = null);


		/// <summary>
		/// Deactivates on the LimeLM server.
		/// Affects the current LicenseInformation value.
		/// </summary>
		Task<bool> DeactivateLicense(bool eraseProductKey = true);

		/// <summary>
		/// Registers license details in LimeLM, for which there previously may have been no activation.
		/// </summary>
		/// <param name="email">If empty, LicenseInformation.CustomerEmail is registered</param>
		/// <param name="firstName">Same as email for logic</param>
		/// <param name="lastName">Same as email for logic</param>
		Task<bool> UpdateLicenseInformation(string email, string firstName, string lastName, DateTime? updatesUntil);
		#endregion

		#region buying

		/// <summary>
		/// Fetches a url where the customer may buy the product. If no mail or license has already been registered, does so then.
		/// </summary>
		Task<string> GetBuyLicenseUrl(string email);

		/// <summary>
		/// Fetches a url where the customer may buy updates. If no license has already been registered, does so then.
		/// </summary>
		Task<string> GetBuyUpdatesUrl(string productKey);
		#endregion

		/// <summary>
		/// Local validation of product key. Used by XAML for validation of a new key as the user is typing.
		/// </summary>
		bool IsProductKeyValid(string productKey);

		/// <summary>
		/// The current product key, as returned by the LMX logic library (libssplus/libssone/libsspro)
		/// </summary>
		string ProductKey { get; }

		/// <summary>
		/// true if the license has one single activation (i.e. not a multi-floating license)
		/// </summary>
		bool HasSingleActivation { get; }

		/// <summary>
		/// true if the license has one single activation which is currently used
		/// </summary>
		bool ActivationsInUse { get; }

		/// <summary>
		/// true if the license is a single license which can be upgraded to Pro Enterprise
		/// </summary>
		bool UpgradableToPro { get; }

		/// <summary>
		/// Three-way result so an inability to decide (ERROR) is kept apart from a definite
		/// NOTALLOWED.
		/// </summary>
		ConversionToFloatingLicense ConvertibleToFloatingLicense { get; }

		/// <summary>
		/// Retrieves the HLM License from the "system storage" via HLM Access Token if there is already any.
		/// </summary>
		/// <param name="fetch">If set to false (default) it will search for the data stored in the local storage or in the registry (first time loading).</param>
		/// <returns></returns>
		Task<bool> RetrieveHLMLicense(bool fetch = false);

		/// <summary>
		/// Removes all activations for the Product Key of this license.
		/// </summary>
		/// <param name="softDeactivation">Set to True to remove all activations except the current hardware.</param>
		/// <returns>True if the process is successfull.</returns>
		Task<bool> RemoveAllActivations(bool softDeactivation);

		/// <summary>
		/// Clears the pending Soft Activation Key in client side.
		/// </summary>
		void IgnorePendingSoftActivation();

		/// <summary>
		/// Removes the HLM Access Token from the local storage and/or registry.
		/// </summary>
		/// <returns></returns>
		Task<bool> RevokeHLMAccessToken();

		/// <summary>
		/// Converts the single key to floating.
		/// If the user has a HLM Access Token (is logged) the conversion will be purchase the key.
		/// If not, will do a offline conversion, very limited because it will set the key as a Enterprise Key (no convertible to floating afterwards).
		/// </summary>
		/// <returns></returns>
		Task<bool> ConvertToFloating();
	}

	/// <summary>
	/// Member order fixes the numeric values: ALLOWED is 0, NOTALLOWED 1, ERROR 2.
	/// </summary>
	public enum ConversionToFloatingLicense
	{
		ALLOWED,
		NOTALLOWED,
		ERROR
	}

	/// <summary>
	/// Error Code thrown by LimeLM
	/// Duplicated in: LimeLM.DBA.Service.Errors
	/// </summary>
	public enum LimeError
	{
		/// <summary>
		/// NONE is 0 implicitly, so a default LimeError means no error.
		/// </summary>
		NONE,

		/// <summary>
		/// Values are explicit and must stay equal to the copy noted above; renumbering would
		/// misread codes passed between the two.
		/// </summary>
		TRIAL_NOT_ELIGIBLE = 1,

		/// <summary>
		/// Codes 2 to 5 describe the key itself; 6 and 7 describe its activation count.
		/// </summary>
		INVALID_KEY = 2,
		KEY_NOT_FOUND = 3,
		EXPIRED = 4,
		BLOCKED = 5,

		ALREADY_ACTIVATED = 6,
		NO_ACTIVATIONS_LEFT = 7,

		/// <summary>
		/// Used only for project license activation, separate from the general key errors.
		/// </summary>
		ACTIVATE_PROJECT_LICENSE_FAILED = 8,

		/// <summary>
		/// GENERAL and LIME_ERROR are catch-alls for failures not covered by a specific code.
		/// </summary>
		GENERAL = 9,
		LIME_ERROR = 10,

		/// <summary>
		/// Highest value; a new code should take 12 rather than reuse a number.
		/// </summary>
		OFFLINE = 11
	}

	/// <summary>
	/// SOFT is 0 and HARD 1; matches the software versus software plus hardware split of the two
	/// deactivation events.
	/// </summary>
	public enum DeactivationType
	{
		SOFT,
		HARD
	}
}
