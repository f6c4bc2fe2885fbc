/*
 * Fetches license data with a GET on the shared _tokenUrl and parses the body as a JSON array with
 * Newtonsoft. It copies the first element into a new HLMLicense held in the shared _hLMLicense
 * field, which GetLicense then reads. On success it returns true. Any failure is logged, clears
 * the cached license and returns false, so GetLicense keeps retrying later.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Json;

namespace FenleNex.Win.SharedDependencies.LicenseController.License;

internal static partial class HLMAPIHelper
{
    /// <summary>
    /// Returns true only when the status was successful and the array had at least one element. On
    /// every other path _hLMLicense ends up null, so callers can test either the result or the
    /// field.
    /// </summary>
    public async static Task<bool> IssueAccessToken(string name, string productKey)
    {
        bool tokenSet = false;
        HttpResponseMessage response = null;
        // res holds the URL text, and it goes into the JSON error log below.
        string res = _tokenUrl ?? "";
        try
        {
            response = await _httpClient.GetAsync(_tokenUrl);

            // A non-success status throws HttpRequestException here. Error statuses and network
            // failures therefore both reach the first catch, which logs them as an invalid URL.
            response.EnsureSuccessStatusCode();

            var responseBody = await response.Content.ReadAsStringAsync();

            // The body must be a JSON array. A JSON object makes Newtonsoft throw a JsonException
            // subtype, which the second catch handles.
            var objects = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DeserializedData>>(responseBody);

            // Only the first element is used and any others are ignored. An empty array "[]" gives
            // null and leads to false. A body of literal null makes objects null, so Count throws,
            // and the general catch logs it and returns false.
            var defaultItem = objects.Count > 0 ? objects[0] : null;

            if (defaultItem == null)
            {
                // Clearing the cache means GetLicense will call again instead of keeping an older
                // license.
                _hLMLicense = null;
                return false;
            }

            // Each success builds a new object that replaces the cached one. References that
            // callers already hold keep the earlier values.
            _hLMLicense = new HLMLicense();
            _hLMLicense.Id = defaultItem.id;
            _hLMLicense.Quantity = defaultItem.quantity;
            _hLMLicense.Key = defaultItem.productKey;
            _hLMLicense.PurchaseDateTime = defaultItem.purchaseDateTime;
            _hLMLicense.ProductType = defaultItem.productType;
            _hLMLicense.Version = defaultItem.version;
            _hLMLicense.LicenseType = defaultItem.licenceType;
            _hLMLicense.PriceType = defaultItem.priceType;
            _hLMLicense.Frequency = defaultItem.frequency;
            _hLMLicense.FrequencyPeriod = defaultItem.frequencyPeriod;
            _hLMLicense.Notes = defaultItem.notes;
            _hLMLicense.StartDate = defaultItem.startDate;
            _hLMLicense.EndDate = defaultItem.endDate;
            _hLMLicense.BillTo = new Contract.LicenseBillto();
            // billtoContact may be missing. The null-conditional defaults give Id 0 and empty
            // strings instead of throwing.
            _hLMLicense.BillTo.Id = defaultItem.billtoContact?.Id ?? 0;
            _hLMLicense.BillTo.Name = defaultItem.billtoContact?.Name ?? "";
            _hLMLicense.BillTo.Email = defaultItem.billtoContact?.Email ?? "";
            _hLMLicense.BillTo.Phone = defaultItem.billtoContact?.Phone ?? "";
            _hLMLicense.BillTo.Address1 = defaultItem.billtoContact?.Address1 ?? "";
            // BillingCycleType comes from the top-level item, not from the contact, so it is set
            // even when billtoContact is null.
            _hLMLicense.BillTo.BillingCycleType = defaultItem.billingCycleType;
            _hLMLicense.IsExpired = defaultItem.isExpired;
            _hLMLicense.Status = defaultItem.status;
            _hLMLicense.DeactivationMessage = defaultItem.deactivationMessage;
            _hLMLicense.ConnectionSpoofingEnabled = defaultItem.connectionSpoofingEnabled;
            _hLMLicense.LogSpoofingEnabled = defaultItem.logSpoofingEnabled;

            _hLMLicense.ConcurrentActivationEnabled = defaultItem.concurrentActivationEnabled;
            _hLMLicense.VolumeSalesEnabled = defaultItem.volumeSalesEnabled;

            _hLMLicense.AllowedConnections = defaultItem.allowedConnections;
            _hLMLicense.AllowedLogs = defaultItem.allowedLogs;

            _hLMLicense.AllowedAccounting = defaultItem.allowedAccounting;

            _hLMLicense.AllowedPMConnections = defaultItem.allowedPMConnections;
            _hLMLicense.AllowedSMConnections = defaultItem.allowedSMConnections;
            _hLMLicense.AllowedLMTConnections = defaultItem.allowedLMTConnections;
            _hLMLicense.AllowedCNCConnections = defaultItem.allowedCNCConnections;
            _hLMLicense.AllowedTMConnections = defaultItem.allowedTMConnections;

            _hLMLicense.AllowedPMLog = defaultItem.allowedPMLog;
            _hLMLicense.AllowedSMLog = defaultItem.allowedSMLog;
            _hLMLicense.AllowedLMTLog = defaultItem.allowedLMTLog;
            _hLMLicense.AllowedTMLog = defaultItem.allowedTMLog;

            _hLMLicense.AllowedUsers = defaultItem.allowedUsers;
            _hLMLicense.AllowedLogins = defaultItem.allowedLogins;

            _hLMLicense.AllowedCultures = defaultItem.allowedCultures;

            // The source field is activeDevices, and it fills ActivatedDevices, which the Message
            // below includes.
            _hLMLicense.ActivatedDevices = defaultItem.activeDevices;
            _hLMLicense.AllowedDevices = defaultItem.allowedDevices;

            _hLMLicense.ActiveConnections = defaultItem.activeConnections;
            _hLMLicense.ActiveLogs = defaultItem.activeLogs;

            _hLMLicense.ActivePMConnections = defaultItem.activePMConnections;
            _hLMLicense.ActiveSMConnections = defaultItem.activeSMConnections;
            _hLMLicense.ActiveLMTConnections = defaultItem.activeLMTConnections;
            _hLMLicense.ActiveCNCConnections = defaultItem.activeCNCConnections;
            _hLMLicense.ActiveTMConnections = defaultItem.activeTMConnections;

            _hLMLicense.ActivePMLog = defaultItem.activePMLog;
            _hLMLicense.ActiveSMLog = defaultItem.activeSMLog;
            _hLMLicense.ActiveLMTLog = defaultItem.activeLMTLog;
            _hLMLicense.ActiveTMLog = defaultItem.activeTMLog;

            _hLMLicense.ActiveUsers = defaultItem.activeUsers;
            _hLMLicense.ActiveLogins = defaultItem.activeLogins;

            _hLMLicense.ActiveCultures = defaultItem.activeCultures;

            _hLMLicense.ConnectionSpoofingEnabled = defaultItem.connectionSpoofingEnabled;
            _hLMLicense.LogSpoofingEnabled = defaultItem.logSpoofingEnabled;

            _hLMLicense.ConcurrentActivationEnabled = defaultItem.concurrentActivationEnabled;
            _hLMLicense.VolumeSalesEnabled = defaultItem.volumeSalesEnabled;

            _hLMLicense.ActivationType = defaultItem.activationType;

            _hLMLicense.ActivationInstructions = defaultItem.activationInstructions;

            _hLMLicense.AllowedPrimaryCultures = defaultItem.allowedPrimaryCultures;
            _hLMLicense.ActivePrimaryCultures = defaultItem.activePrimaryCultures;

            // The source field name differs: allowRelativeTicketNumberingEnabled maps to
            // AllowRelativeTicketNumber.
            _hLMLicense.AllowRelativeTicketNumber = defaultItem.allowRelativeTicketNumberingEnabled;

            _hLMLicense.ManagedVolume = defaultItem.managedVolume;

            _hLMLicense.Company = defaultItem.company;
            _hLMLicense.CompanyAddress1 = defaultItem.companyAddress1;
            _hLMLicense.CompanyAddress2 = defaultItem.companyAddress2;
            _hLMLicense.CompanyAddress3 = defaultItem.companyAddress3;
            _hLMLicense.CompanyCity = defaultItem.companyCity;
            _hLMLicense.CompanyState = defaultItem.companyState;
            _hLMLicense.CompanyZip = defaultItem.companyZip;
            _hLMLicense.CompanyCountry = defaultItem.companyCountry;
            _hLMLicense.CompanyCountryIsoCode = defaultItem.companyCountryIsoCode;

            _hLMLicense.SerialKey = defaultItem.serialKey;

            _hLMLicense.LicenseAccessKey = defaultItem.licenseAccessKey;
            _hLMLicense.DownloadTypeKey = defaultItem.downloadTypeKey;

            // This reads properties already assigned above, including EndDateFormatted, so it must
            // stay after them. The result is eight bracketed values joined by ", ", such as "[P],
            // [V], [F], [FP], [E], [S], [L], [D]".
            _hLMLicense.Message = $"[{_hLMLicense.ProductType}], [{_hLMLicense.Version}], [{_hLMLicense.Frequency}], [{_hLMLicense.FrequencyPeriod}], [{_hLMLicense.EndDateFormatted}], [{_hLMLicense.Status}], [{_hLMLicense.LicenseType}], [{_hLMLicense.ActivatedDevices}]";
        }
        catch (HttpRequestException e)
        {
            // An exception partway through the copying above would leave a half-filled license in
            // the field. Every catch resets it to null so GetLicense never returns one.
            HLMAPILogHelper.LogException($"WARN: URL is invalid.\n\n{_tokenUrl}\n", e);
            _hLMLicense = null;
            tokenSet = false;
            return false;
        }
        catch (Newtonsoft.Json.JsonException e)
        {
            // This catch must come before the general Exception catch, or that catch would take
            // Newtonsoft parse errors as well.
            HLMAPILogHelper.LogException($"WARN: Json Exception.\n\n{_tokenUrl}\n\n{res}", e);
            _hLMLicense = null;
            tokenSet = false;
            return false;
        }
        catch (Exception e)
        {
            // Anything else, such as the null list case or a failure while copying, is logged here
            // and reported as false.
            HLMAPILogHelper.LogException($"WARN: Request exception.\n\n{_tokenUrl}\n", e);
            _hLMLicense = null;
            tokenSet = false;
            return false;
        }

        tokenSet = true;
        return tokenSet;
    }
}
