/*
 * Queries the hosted license service for a product's activations and builds an HLMLicense from the
 * ones that are still usable. fetchProductActvationDetails stores the name and product key in
 * shared static fields. The two fetch helpers reuse those fields when a request returns 401: they
 * call IssueAccessToken once and retry. getXML flattens the Activation arrays under every
 * Opportunity into HLMActivation objects, and getValues collects the User of every UserSession
 * under LicenseUsage. Both helpers return null on any exception or an empty parse, so callers can
 * tell a failure apart from an empty list.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    static partial class HLMAPIHelper
    {
        // returns a List of Activations usable in litdownString
        static async Task<List<HLMActivation>> getXML(string url)
        {
            // Null, not an empty list, is the failure signal, and every early return and catch
            // hands back this value.
            List<HLMActivation> result = null;

            try
            {
                var response = await _httpClient.GetAsync(url);
                // There is only one retry, so a second 401 makes EnsureSuccessStatusCode throw,
                // and the outer catch returns null.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    //If the token expired, try to re-establish another
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.GetAsync(url);
                }
                response.EnsureSuccessStatusCode();


                //Parse the string(JSON) into an object
                string jsonString = await response.Content.ReadAsStringAsync();
                dynamic responesObj = null;
                try
                {
                    // Without a target type this yields a JToken used dynamically, so a missing
                    // Opportunity or Activation property reads as null and is skipped by the
                    // checks below.
                    responesObj = JsonConvert.DeserializeObject(jsonString);
                }
                catch(JsonException err)
                {
                    return result;
                }

                // No Opportunities Found, which isn't an error
                if (responesObj == null)
                {
                    return result;
                }

                //Create a flat list which we can select all of one Activation type(Keyless, Floating, Floating Trial)
                var activations = new List<HLMActivation>();
                // For example, two opportunities holding 2 and 1 activations give a list of three
                // in response order, while a response without opportunities gives an empty,
                // non-null list.
                if(responesObj.Opportunity != null)
                {
                    foreach (var opp in responesObj.Opportunity)
                    {
                        if (opp.Activation != null)
                            foreach (var act in opp.Activation)
                                activations.Add(new HLMActivation(act));
                    }
                }

                //Turn the activation into a List that we can extract Litdown
                return activations;
            }
            catch (HttpRequestException err)
            {
                return result;
            }
            catch (Exception err)
            {
                return result;
            }
        }

        // returns a List of LicensedUsersession
        static async Task<List<string>> getValues(string url)
        {
            List<string> result = null;

            try
            {
                var response = await _httpClient.GetAsync(url);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    //If the token expired, try to re-establish another
                    await IssueAccessToken(_name, _productKey);
                    response = await _httpClient.GetAsync(url);
                }

                response.EnsureSuccessStatusCode();


                //Parse the string(JSON) into an object
                string jsonString = await response.Content.ReadAsStringAsync();
                dynamic responesObj = null;
                try
                {
                    responesObj = JsonConvert.DeserializeObject(jsonString);
                }
                catch (JsonException err)
                {
                    return result;
                }

                if (responesObj == null)
                {
                    return result;
                }

                // Each UserSession entry adds one string and duplicates are kept, so Count is the
                // number of sessions rather than distinct users.
                var rtnVals = new List<string>();
                if (responesObj.LicenseUsage != null)
                {
                    foreach (var lu in responesObj.LicenseUsage)
                    {
                        if (lu.UserSession != null)
                            foreach (var act in lu.UserSession)
                                rtnVals.Add((string)(act.User));
                    }
                }

                return rtnVals;
            }
            catch (HttpRequestException err)
            {
                return result;
            }
            catch (Exception err)
            {
                return result;
            }
        }

        /// <summary>
        /// When fetch is false, no activation lookup is made, and the method returns whatever the
        /// last fetching call stored, which is null before any such call.
        /// </summary>
        internal static async Task<HLMLicense> fetchProductActvationDetails(string name, string productKey, bool fetch)
        {
            _name = name;
            _productKey = productKey;
            if (!fetch)
            {
                await IssueAccessToken(_name, _productKey);
                return _hLMLicense;
            }

            string url = "https://hostedlicense.com/api/api2.dll?cmd=getactivation&name=" + name + "&productkey=" + productKey + "&format=json";
            
            bool isProdActive = false;

            var activations = await getXML(url);

            // A failed lookup gives null activations with the product inactive, whereas an empty
            // response gives an empty activation list.
            if (activations == null)
                return new HLMLicense(null, isProdActive, null);

            string activeProductVersion = string.Empty;

            // Any activation of any type marks the product active, even if none survive the
            // filters below.
            if (activations.Count > 0)
            {
                isProdActive = true;
                activeProductVersion = activations[0].Product.Version;
            }

            string keyLitDown = null, url2 = null;
            string staticUsername = string.Empty;
            List<HLMActivation> hLMActivations = new List<HLMActivation>();
            foreach (var actv in activations)
            {
                // Only the first Keyless - Internet activation is decoded, because break ends the
                // loop. The decode request has no 401 retry, and its exceptions propagate to the
                // caller.
                if (actv.ActivationType.Equals("Keyless - Internet"))
                {
                    url2 = "https://hostedlicense.com/api/api2.dll?cmd=decryptactivationcode&name=" + name + "&productkey=" + productKey + "&data=" + actv.ActivationData;
                    var response = await _httpClient.GetAsync(url2);
                    response.EnsureSuccessStatusCode();

                    //Get Vendor User Email
                    string jsonString = await response.Content.ReadAsStringAsync();
                    dynamic jObject = null;
                    try
                    {
                        jObject = JsonConvert.DeserializeObject(jsonString);
                    }
                    catch (JsonException err)
                    {
                    }

                    keyLitDown = jObject.key;
                    // The details field is pipe-separated and its third field is taken, so "a|b|c"
                    // gives "c".
                    staticUsername = jObject.details.Split('|')[2].ToString();
                    //Get only one Keyless Activation
                    hLMActivations.Clear();
                    hLMActivations.Add(actv);
                    break;
                }
            }

            // This pass runs after the keyless one, so a kept keyless activation always comes
            // first in the list.
            foreach (var actv in activations)
            {
                if (actv.ActivationType.Equals("Floating") || actv.ActivationType.Equals("Floating Trial"))
                {
                    // Get number of Concurrent Users in all active Floating Licenses
                    url = "https://hostedlicense.com/api/api2.dll?cmd=GetLicenseUsage&name=" + name + "&productkey=" + productKey + "&activationcode=" + actv.ActivationCode + "&format=json";

                    var licenseUsers = await getValues(url);

                    // If Server cannot connect to the internet - fail open and assume all is well
                    if(licenseUsers == null)
                        hLMActivations.Add(actv);
                    // Number of Floating Licenses > Number of Current Users
                    else if(int.Parse(actv.Product.ConcurrentUserQuantity) > licenseUsers.Count)
                        hLMActivations.Add(actv);
                }
            }

            var hLMLicense = new HLMLicense(hLMActivations, isProdActive);
            
            // The license is kept so that a later call with fetch set to false returns it.
            _hLMLicense = hLMLicense;
            // Awaiting Task.FromResult just yields hLMLicense itself.
            return await Task.FromResult(hLMLicense);
        }

    }
}
