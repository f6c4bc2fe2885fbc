/*
 * Holds one activation record: path, expiration date, purchase date and activation response, all
 * as settable strings, plus a saved timestamp. The dates stay as raw strings, and nothing here
 * parses or validates any value.
 */
using System;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
     public class HLMActivation
     {


        private string _path;
        private string _expiration_date;
        private string _purchase_date;
        private string _activation_response_string;

        /// <summary>
        /// Starts as the UTC time at construction, so a record whose SavedDate is never set still
        /// holds its creation time.
        /// </summary>
        private DateTime _saved_date = DateTime.UtcNow;

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public string ExpirationDate
        {
            get { return _expiration_date; }
            set { _expiration_date = value; }
        }

        public string PurchaseDate
        {
            get { return _purchase_date; }
            set { _purchase_date = value; }
        }

        public string ActivationResponseString
        {
            get { return _activation_response_string; }
            set { _activation_response_string = value; }
        }

        public DateTime SavedDate
        {
            get { return _saved_date; }
            set { _saved_date = value; }
        }
    }
}
