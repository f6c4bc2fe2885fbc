/*
 * Decides whether this machine, identified by _uuid, must be told that all license seats are
 * taken. It fetches the activated devices and the allowed list in turn. It stops early when no
 * device list comes back or when this machine is already activated. If the allowed list holds this
 * machine, it only waits one interval. Otherwise it shows a modal prompt listing the seats, and a
 * TaskCanceledException from any awaited step ends it without a result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using FenleNex.LicenseController.Localization.Resources;
using FenleNex.Utilities.Errors;
using FenleNex.Utilities.Serializers;
using FenleNex.Utilities.Web;
using FenleNex.Utilities.Web.Requests;
using FenleNex.Win.SharedDependencies.LicenseController.Controllers;
using FenleNex.Win.SharedDependencies.LicenseController.Enums;
using FenleNex.Win.SharedDependencies.LicenseController.Extensions;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Devices;
using FenleNex.Win.SharedDependencies.LicenseController.Responses;
using FenleNex.Win.SharedDependencies.LicenseController.ViewModels.Devices;

namespace FenleNex.Win.SharedDependencies.LicenseController.Managers
{
    internal partial class TurboActivateManager : TurboManagerBase, ITurboActivate, ITurboBase, IHLM
    {
        #region Devices

        /// <summary>
        /// Being async void, this method cannot be awaited by its caller, which gets control back
        /// at the first await while the work continues.
        /// </summary>
        async void ITurboActivate.OfferHLMAccessToken(TimeSpan interval, CancellationTokenSource cts)
        {
            try
            {
                var devices = await GetActivatedDevices();

                var allowed = await GetAllowedDevices();

                // Matching is by FingerprintId against _uuid; a match means this machine already
                // holds a seat, so no prompt is needed.
                if (devices is null || devices.Any(device => device.FingerprintId == _uuid))
                    return;

                // Being in the allowed list defers the prompt: the method waits one interval and
                // then ends without showing anything.
                if (allowed.Contains(_uuid))
                {
                    // active membership; reset the window timer
                    await Task.Delay(interval);
                }
                else
                {
                    await Task.Run(() =>
                    {
                        // With _uuid "A" and devices named "Desk" and "Laptop", seats becomes "A",
                        // "Desk" and "Laptop" on three lines.
                        var seats = _uuid + Environment.NewLine +
                                    string.Join(Environment.NewLine, devices.Select(
                                            instance => instance.FriendlyName
                                        )
                                    );
                        bool? response = null;

                        if (response is null)
                        {
                            // The count shown is allowed.Count, not the number of activated
                            // devices, and Trim removes leading or trailing whitespace and
                            // newlines from the formatted text.
                            var occupied = LocalizationExtension
                                .Format(LicenseControllerStrings.hlmAllSeatsInUse,
                                    allowed.Count, Environment.NewLine, seats)
                                .Trim();

                            // ShowDialog blocks the Task.Run thread until the box closes, so the
                            // outer await finishes only after the user answers.
                            response = new WindowMessageBox(new WindowMessageBoxModel
                            {
                                Text = occupied,
                                CancelButtonText = LicenseControllerStrings.no_IWantToTransferMyLicenseAccessToken,
                                AcceptButtonText = LicenseControllerStrings.yes_IAmDoneExploringTheSoftware,
                                Font = new FontFamily(Globals.TextFontFamily),
                                TextControl = {TextAlignment = TextAlignment.Center},
                                TokenHeader =
                                {
                                    Text = LicenseControllerStrings.yourProductionUnlockToken,
                                    TextAlignment = TextAlignment.Center,
                                },
                                Title = LicenseControllerStrings.needMoreAppSeats
                            }).ShowDialog();
                        }
                    });
                }
            }
            catch (TaskCanceledException)
            {
            }
        }
		#endregion
    }
}
