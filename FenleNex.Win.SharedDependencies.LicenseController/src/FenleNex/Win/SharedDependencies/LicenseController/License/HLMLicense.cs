/*
 * Describes one license: activation key, serial and subscription URL, integer feature switches,
 * offline and code-download flags, active state, activation and expiry times, an activation limit,
 * allowed static IPs and the devices already activated. Each member is a plain get and set over a
 * private field, with no validation and no checks between fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    public class HLMLicense
    {
        private string _activation_key;

        private string _subscription_url;

        /// <summary>
        /// Stored as an int rather than a bool, so values other than 0 and 1 pass through
        /// unchanged; the same holds for _enable_crawler.
        /// </summary>
        private int _enable_database;

        private int _enable_crawler;

        /// <summary>
        /// Both times stay DateTime.MinValue until set, because they have no initializer, unlike
        /// HLMActivation.SavedDate.
        /// </summary>
        private DateTime _activation_time;
        private DateTime _expiry_date;

        /// <summary>
        /// Nothing compares this to the ActivatedDevices count, and zero or negative values are
        /// accepted.
        /// </summary>
        private int _activation_limit;

        /// <summary>
        /// Both lists are null until assigned, so a caller must allow for null as well as for an
        /// empty list.
        /// </summary>
        private List<string> _static_ips;

        private List<HLMDevice> _activated_devices;
        private string _serial;
        private bool _isOfflineAllowed;
        private bool _allowCodeDownload;

        private bool _isActive;

        public string ActivationKey
        {
            get { return _activation_key; }
            set { _activation_key = value; }
        }

        public string SubscriptionUrl
        {
            get { return _subscription_url; }
            set { _subscription_url = value; }
        }

        public string Serial
        {
            get { return _serial; }
            set { _serial = value; }
        }

        public int EnableDatabase
        {
            get { return _enable_database; }
            set { _enable_database = value; }
        }

        public int EnableCrawler
        {
            get { return _enable_crawler; }
            set { _enable_crawler = value; }
        }

        public int ActivationLimit
        {
            get { return _activation_limit; }
            set { _activation_limit = value; }
        }

        public bool IsOfflineAllowed
        {
            get { return _isOfflineAllowed; }
            set { _isOfflineAllowed = value; }
        }

        public bool AllowCodeDownload
        {
            get { return _allowCodeDownload; }
            set { _allowCodeDownload = value; }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set { _isActive = value; }
        }

        public DateTime ActivationTime
        {
            get { return _activation_time; }
            set { _activation_time = value; }
        }

        public DateTime ExpiryDate
        {
            get { return _expiry_date; }
            set { _expiry_date = value; }
        }

        public List<string> StaticIps
        {
            get { return _static_ips; }
            set { _static_ips = value; }
        }

        public List<HLMDevice> ActivatedDevices
        {
            get { return _activated_devices; }
            set { _activated_devices = value; }
        }
    }
}
