/*
 * Keeps one fetched license in a static field and returns it, calling IssueAccessToken only while
 * nothing is cached; the URL, name and product key live in static fields shared by every part of
 * the class.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Net.Http.Headers;

namespace FenleNex.Win.SharedDependencies.LicenseController.License;

internal static partial class HLMAPIHelper
{
    #region Helper Methods
    static HLMLicense _hLMLicense;
    public async static Task<HLMLicense> GetLicense()
    {
        // This returns the field, not IssueAccessToken's result, so a failed fetch yields null and
        // the next call tries again; once a license is cached it is never refetched here.
        if (_hLMLicense == null)
        {
            _hLMLicense = null;
            await IssueAccessToken(_name, _productKey);
        }

        return _hLMLicense;
    }

    static string _tokenUrl = "";
    static bool _tokenSet = false;
    static string _name = "";
    static string _productKey = "";
    #endregion Helper Methods
}
