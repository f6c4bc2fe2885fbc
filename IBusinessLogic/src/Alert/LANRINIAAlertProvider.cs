/*
 * Implements the alert contract as one lazily created shared instance that forwards each alert to
 * the AlertEvent subscribers and flags whether it is a dialog; with no subscriber, nothing
 * happens.
 */
using System;

namespace IBusinessLogic.Alert
{
    public class LANRINIAAlertProvider : ISFIAlert
    {
        public event AlertEventHandler AlertEvent;

        private static ISFIAlert _alertProvider = null;
        /// <summary>
        /// The first read creates the instance, and later reads return that same one.
        /// </summary>
        public static ISFIAlert Instance
        {
            get
            {
                if (_alertProvider == null)
                {
                    _alertProvider = new LANRINIAAlertProvider();
                }
                return _alertProvider;
            }
        }

        public void ShowAlert(object sender, string title, string description, Tuple<string, bool, Action, bool>[] buttons = null, int timeout = -1, Action defaultAction = null)
        {
            AlertEvent?.Invoke(sender, title, description, false, buttons: buttons, timeout: -1, defaultAction: null);
        }

        public void ShowAlertDialog(object sender, string title, string description, Tuple<string, bool, Action, bool>[] buttons = null, int timeout = -1, Action defaultAction = null)
        {
            // Passes every caller argument through unchanged, with showAsDialog set to true.
            AlertEvent?.Invoke(sender, title, description, true, buttons: buttons, timeout: timeout, defaultAction: defaultAction);
        }
    }
}
