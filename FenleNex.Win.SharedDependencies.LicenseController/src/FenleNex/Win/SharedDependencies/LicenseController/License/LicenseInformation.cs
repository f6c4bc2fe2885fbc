using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.Utilities.Collection;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
  /// <summary>
  /// Represents the current state of a license together with UI-facing metadata for display.
  /// </summary>
  public class LicenseInformation : INotifyPropertyChanged
  {
    #region Members

    /// <summary>
    /// Plain fields below have no change notification; only properties that go through SetField
    /// raise PropertyChanged.
    /// </summary>
    private string customerName, customerAddress, email, productName, lsKey;
    private int seats, seatsTaken;
    private string version, modelNumber;
    private int territoryCode;
    private DateTime? expirationDate, updatesUntil;
    private string[] computers;
    private bool trialWithExtensionAllowed, trialWithExtensionUnavailable, updatesAreFree, updatesAreAmortized, trialLicenseInformationChanged, trialExtensionChanged, trialOptionsRetrieved;
    private string[] versions;
    private DateTime? serverTime;
    private LicenseError lastLicenseActivationFailure;
    private PaidUpdatesState _paidUpdatesState;
    private LicenseState _licenseState;
    private SoftActivationState _softActivationState;
    private int _trialDaysLeft;

    #endregion

    #region INotifyPropertyChanged implementation

    /// <inheritdoc/>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> for <paramref name="propertyName"/>.
    /// </summary>
    /// <param name="propertyName">Name of the changed property.</param>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      // Captures the handler once, so a subscriber removed on another thread between the check and
      // the call cannot cause a null dereference.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Assigns <paramref name="value"/> to <paramref name="field"/> and raises
    /// <see cref="PropertyChanged"/> when the value actually changes.
    /// </summary>
    /// <typeparam name="T">The property type.</typeparam>
    /// <param name="field">Reference to the backing field.</param>
    /// <param name="value">The new value.</param>
    /// <param name="propertyName">Name of the property — resolved by the compiler via <see cref="CallerMemberNameAttribute"/>.</param>
    /// <returns><see langword="true"/> if the value changed and the event was raised; otherwise <see langword="false"/>.</returns>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
      // Equal values return early without raising the event, so re-assigning the same state does
      // not refresh bindings or trigger handlers.
      if (EqualityComparer<T>.Default.Equals(field, value))
        return false;

      // The field is assigned before the event is raised, so handlers that read the property see
      // the new value.
      field = value;
      OnPropertyChanged(propertyName);
      return true;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Expiration date of the base license or trial.
    /// Null indicates a license with no expiration.
    /// </summary>
    public DateTime? ExpirationDate
    {
      get => expirationDate;
      // This setter raises no PropertyChanged, and neither DaysLeft nor IsTrialOrLicensed is
      // re-announced when the date changes.
      set => expirationDate = value;
    }

		/// <summary>
		/// Number of days left until <see cref="ExpirationDate"/>. Read-only for UI binding.
		/// </summary>
		public int DaysLeft
    {
      get
      {
        // -1 stands for "no expiration date". A license that expired up to a day ago also floors
        // to -1, so callers cannot tell the two apart from this value alone.
        if (!ExpirationDate.HasValue)
          return -1;

        // Math.Floor rounds toward negative infinity. For example, 36 hours left gives 1.5 days,
        // which becomes 1. An expiry 30 hours ago gives -1.25 days, which becomes -2. The value is
        // recomputed from the clock on every read.
        return (int)Math.Floor((ExpirationDate.Value - DateTime.UtcNow).TotalDays);
      }
    }

    /// <summary>
    /// Number of days left until <see cref="UpdatesUntil"/>; 999 when there is no end date.
    /// </summary>
    public int UpdatesDaysLeft
    {
      get
      {
        // 999 stands for "updates never end", so comparisons such as "fewer than N days" treat an
        // open-ended updates period as far in the future.
        if (!UpdatesUntil.HasValue)
          return 999;

        // This uses the same floor rule as DaysLeft, so the result goes negative once UpdatesUntil
        // has passed.
        return (int)Math.Floor((UpdatesUntil.Value - DateTime.UtcNow).TotalDays);
      }
    }

    /// <summary>
    /// Stored number of trial days left.
    /// </summary>
    public int TrialDaysLeft
    {
      get => _trialDaysLeft;
      set => _trialDaysLeft = value;
    }

    /// <summary>
    /// True when <see cref="LicenseState"/> is TRIAL, TRIALEXTENDED or LICENSED.
    /// </summary>
    public bool IsTrialOrLicensed
    {
      // This is computed on every read and raises no PropertyChanged of its own, even when
      // LicenseState changes.
      get => CollectionHelper.In(LicenseState, new[] { LicenseState.TRIAL, LicenseState.TRIALEXTENDED, LicenseState.LICENSED });
    }

    /// <summary>
    /// UTC server timestamp returned alongside the last license response.
    /// </summary>
    public DateTime? ServerTime
    {
      get => serverTime;
      set => serverTime = value;
    }

    /// <summary>
    /// Last collected license activation failure code.
    /// </summary>
    public LicenseError LastLicenseActivationFailure
    {
      get => lastLicenseActivationFailure;
      set => lastLicenseActivationFailure = value;
    }

    /// <summary>
    /// High-level license status.
    /// </summary>
    public LicenseState LicenseState
    {
      get => _licenseState;
      // This is one of the few properties that notifies bindings, and it notifies only when the
      // state actually differs.
      set => SetField(ref _licenseState, value);
    }

    /// <summary>
    /// Soft activation state of the license.
    /// </summary>
    public SoftActivationState SoftActivationState
    {
      get => _softActivationState;
      set => SetField(ref _softActivationState, value);
    }

    /// <summary>
    /// Paid updates state of the license.
    /// </summary>
    public PaidUpdatesState PaidUpdatesState
    {
      get => _paidUpdatesState;
      set
      {
        // Skips the assignment when the value is equal. Unlike LicenseState, no PropertyChanged is
        // raised in either case.
        if (value == _paidUpdatesState)
          return;

        _paidUpdatesState = value;
      }
    }

    /// <summary>
    /// Customer display name.
    /// </summary>
    public string CustomerName
    {
      get => customerName;
      set => customerName = value;
    }

    /// <summary>
    /// Customer postal address.
    /// </summary>
    public string CustomerAddress
    {
      get => customerAddress;
      set => customerAddress = value;
    }

    /// <summary>
    /// Customer contact email.
    /// </summary>
    public string Email
    {
      get => email;
      set => email = value;
    }

    /// <summary>
    /// Licensed product name.
    /// </summary>
    public string ProductName
    {
      get => productName;
      set => productName = value;
    }

    /// <summary>
    /// Application version string.
    /// </summary>
    public string Version
    {
      get => version;
      set => version = value;
    }

    /// <summary>
    /// License serial or key string.
    /// </summary>
    public string LSKey
    {
      get => lsKey;
      set => lsKey = value;
    }

    /// <summary>
    /// Model number of the license.
    /// </summary>
    public string ModelNumber
    {
      get => modelNumber;
      set => modelNumber = value;
    }

    /// <summary>
    /// Territory code associated with the customer.
    /// </summary>
    public int TerritoryCode
    {
      get => territoryCode;
      set => territoryCode = value;
    }

    /// <summary>
    /// Number of machine seats of the license.
    /// </summary>
    public int Seats
    {
      get => seats;
      set => seats = value;
    }

    /// <summary>
    /// Number of machine seats currently taken.
    /// </summary>
    public int SeatsTaken
    {
      get => seatsTaken;
      set => seatsTaken = value;
    }

    /// <summary>
    /// Machines currently using seats.
    /// </summary>
    public string[] Computers
    {
      get => computers;
      // The array is stored by reference, so changing its elements from outside changes this
      // object's contents as well.
      set => computers = value;
    }

    /// <summary>
    /// True when a trial extension is allowed.
    /// </summary>
    public bool TrialWithExtensionAllowed
    {
      get => trialWithExtensionAllowed;
      set => trialWithExtensionAllowed = value;
    }

    /// <summary>
    /// True when a trial extension is unavailable.
    /// </summary>
    public bool TrialWithExtensionUnavailable
    {
      get => trialWithExtensionUnavailable;
      set => trialWithExtensionUnavailable = value;
    }


    /// <summary>
    /// True when the active license grants free updates.
    /// </summary>
    public bool UpdatesAreFree
    {
      get => updatesAreFree;
      set => updatesAreFree = value;
    }

    /// <summary>
    /// True when updates are offered under an amortized-cost schedule.
    /// </summary>
    public bool UpdatesAreAmortized
    {
      get => updatesAreAmortized;
      set => updatesAreAmortized = value;
    }

    /// <summary>
    /// Date through which updates are provided, or null when there is no end date.
    /// </summary>
    public DateTime? UpdatesUntil
    {
      get => updatesUntil;
      set => updatesUntil = value;
    }

    /// <summary>
    /// True when the trial license information has changed.
    /// </summary>
    public bool TrialLicenseInformationChanged
    {
      get => trialLicenseInformationChanged;
      set => trialLicenseInformationChanged = value;
    }

    /// <summary>
    /// True after a trial-extension request has been made.
    /// </summary>
    public bool TrialExtensionChanged
    {
      get => trialExtensionChanged;
      set => trialExtensionChanged = value;
    }

    /// <summary>
    /// True when the trial options have been retrieved.
    /// </summary>
    public bool TrialOptionsRetrieved
    {
      get => trialOptionsRetrieved;
      set => trialOptionsRetrieved = value;
    }

    /// <summary>
    /// Available versions.
    /// </summary>
    public string[] Versions
    {
      get => versions;
      set => versions = value;
    }
    #endregion

    #region Licence fields (as in LimeLM's LimeLicenseInformation)

    public string ProductKey { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string LicenseTypeDescription { get; set; }
    public int LicenseTypeId { get; set; }
    public int Validity { get; set; }
    public string ApiKey { get; set; }
    public string[] ClosedBeta { get; set; }
    public string UserMessage { get; set; }
    public LicenseError Error { get; set; }
    public string ErrorDescription { get; set; }
    public string[] Features { get; set; }
    public bool Pro { get; set; }
    public bool Windows { get; set; }
    public bool FloatingLicense { get; set; }
    public bool Salon { get; set; }
    public bool ShowTeltaZaLogo { get; set; }
    public bool ShowNorteTraLogo { get; set; }
    public bool ShowIXDEFENLogo { get; set; }

    /// <summary>
    /// True when the licence library reports this device activated.
    /// </summary>
    public bool Activated { get; set; }

    /// <summary>
    /// When a floating licence last moved to another machine; null while it has not.
    /// </summary>
    public DateTime? FloatingLicenseSwitchedMachine { get; set; }

    #endregion
  }
}
