using FenleNex.Win.SharedDependencies.LicenseController.Models;

using FenleNex.Win.SharedDependencies.UpdateController.Core;

using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.Design;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using System.Windows;
using Newtonsoft.Json;
using FenleNex.LicenseController.Localization;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    internal static partial class HLMAPIHelper
    {
#if DEBUG
        internal static string LICENSE_MANAGER_API_URL = "http://localhost:7123";
#else
        internal static string LICENSE_MANAGER_API_URL = "https://license-manager.example";
#endif


        internal static async Task<bool> HasLicense(string productCad, string subscriptionType, int? usernameId)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                        LICENSE_MANAGER_API_URL + "/product/has_license"
                        );
            request.Content = JsonContent.Create(new LicenseHasRequest(productCad, subscriptionType, usernameId)); ;

            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                await IssueAccessToken(_name, _productKey);
                return await HasLicense(productCad, subscriptionType, usernameId);
            }

            response.EnsureSuccessStatusCode();
            return true;
        }
        internal static async Task<bool> CreateKey(LicenseKeyRequest licenseRequest)
        {
            var response = await _httpClient.PostAsJsonAsync(LICENSE_MANAGER_API_URL + "/license/create", licenseRequest);

            return true;
        }


        internal static async Task<bool> CreateKeyExchangeCustomerAction(LicenseKeyRequest licenseRequest)
        {
            var response = await _httpClient.PostAsJsonAsync(LICENSE_MANAGER_API_URL + "/license/create/exchange/customer_action", licenseRequest);

            return true;
        }

        internal static string _name = "admin";
        internal static string _productKey = "YOUR_CLIENT_SECRET";



        internal static async Task<bool> IssueAccessToken(string client_id, string client_secret)
        {
            var form = new Dictionary<string, string>
        {
            { "grant_type", "client_credentials" },
            { "client_id", client_id },
            { "client_secret", client_secret },
    
        };

            var content = new FormUrlEncodedContent(form);

            HttpResponseMessage? response = await _httpClient.PostAsync(LICENSE_MANAGER_API_URL + "/token", content);

            if (response.IsSuccessStatusCode)
            {
                var token = await response.Content.ReadFromJsonAsync<AccessTokenResponse>();

                _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.access_token);

                return true;
            }
            return false;
        }

        internal static async Task<bool> GetSetupInformation(string var, string productVersion, string productName)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    LICENSE_MANAGER_API_URL + "/login");

                var payload = new AdministratorLoginRequest(_name, _productKey, var, productVersion, productName);

                request.Content = JsonContent.Create(payload);
                var response = await _httpClient.SendAsync(request);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    return await GetSetupInformation(var, productVersion, productName);
                }
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        internal static async Task<bool> DeleteKey(string var, bool soft_delete = false)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, LICENSE_MANAGER_API_URL + "/license/delete");

                request.Content = JsonContent.Create(new LicenseDeleteRequest(var, soft_delete));
                var response = await _httpClient.SendAsync(request);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    using var retryRequest = new HttpRequestMessage(HttpMethod.Post, LICENSE_MANAGER_API_URL + "/license/delete");
                    retryRequest.Content = JsonContent.Create(new LicenseDeleteRequest(var, soft_delete));
                    response = await _httpClient.SendAsync(retryRequest);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        internal static async Task<bool> Get_Key(string var)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    LICENSE_MANAGER_API_URL + "/license");

                var payload = new LicenseGetRequest(var);

                request.Content = JsonContent.Create(payload);
                var response = await _httpClient.SendAsync(request);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    return await Get_Key(var);
                }

                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }
        internal static async Task<bool> CreateKeyInvoiceIssuance(InvoiceIssuanceRequest createInvoiceIssuance, string lang)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    LICENSE_MANAGER_API_URL + "/license/create/invoice_issuance");

                request.Content = JsonContent.Create(createInvoiceIssuance);
                var response = await _httpClient.SendAsync(request);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    return await CreateKeyInvoiceIssuance(createInvoiceIssuance, lang);
                }
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        internal static async Task<bool> CreateKeyWithoutSerials(EntitylessLicenseKeyRequest request)
        {
            try
            {
                using var requestMessage = new HttpRequestMessage(HttpMethod.Post,
                    LICENSE_MANAGER_API_URL + "/license/entity_license");

                requestMessage.Content = JsonContent.Create(request);
                var response = await _httpClient.SendAsync(requestMessage);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    return await CreateKeyWithoutSerials(request);
                }
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        internal static async Task<bool> CreateCompensatedReissue(CompensatedReissueKeyRequest request)
        {
            try
            {
                using var requestMessage = new HttpRequestMessage(HttpMethod.Post,
                    LICENSE_MANAGER_API_URL + "/license/reissue/compensated");

                requestMessage.Content = JsonContent.Create(request);
                var response = await _httpClient.SendAsync(requestMessage);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    return await CreateCompensatedReissue(request);
                }
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }
        

        internal static async Task<bool> CreateKey(LicenseKeyRequest licenseRequest, string lang)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    LICENSE_MANAGER_API_URL + "/license/create_subscription");

                request.Content = JsonContent.Create(licenseRequest);
                var response = await _httpClient.SendAsync(request);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    return await CreateKey(licenseRequest, lang);
                }
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        internal static async Task<bool> CreateKeyWithoutSerialsSubscription(SubscriptionEntitylessLicenseKeyRequest request, string lang)
        {
            try
            {
                using var requestMessage = new HttpRequestMessage(HttpMethod.Post,
                    LICENSE_MANAGER_API_URL + "/license/entity_license_subscription");

                requestMessage.Content = JsonContent.Create(request);
                var response = await _httpClient.SendAsync(requestMessage);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    return await CreateKeyWithoutSerialsSubscription(request, lang);
                }
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }
        
        internal static async Task<bool> CreateCompensatedReissueKey(CompensatedReissueKeyRequest request, string lang)
        {
            try
            {
                using var requestMessage = new HttpRequestMessage(HttpMethod.Post,
                    LICENSE_MANAGER_API_URL + "/license/reissue/compensated_subscription");

                requestMessage.Content = JsonContent.Create(request);
                var response = await _httpClient.SendAsync(requestMessage);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    return await CreateCompensatedReissueKey(request, lang);
                }
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        internal static async Task<bool> CreateKeyInvoiceIssuanceSubscription(InvoiceIssuanceRequest createInvoiceIssuance)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    LICENSE_MANAGER_API_URL + "/license/create_subscription/invoice_issuance");

                request.Content = JsonContent.Create(createInvoiceIssuance);
                var response = await _httpClient.SendAsync(request);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await IssueAccessToken(_name, _productKey);
                    return await CreateKeyInvoiceIssuanceSubscription(createInvoiceIssuance);
                }
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }
    }
}
