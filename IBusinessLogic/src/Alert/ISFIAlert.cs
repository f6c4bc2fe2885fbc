/*
 * Defines the alert contract: callers raise an alert through either show method, and subscribers
 * to AlertEvent receive its text, a dialog flag, optional button tuples, a timeout and a default
 * action.
 */
using System;

namespace IBusinessLogic.Alert
{
    public delegate void AlertEventHandler(object sender, string title, string description, bool showAsDialog, Tuple<string, bool, Action, bool>[] buttons = null, int timeout = -1, Action defaultAction = null);

    public interface ISFIAlert
    {
        event AlertEventHandler AlertEvent;

        void ShowAlert(object sender, string title, string description, Tuple<string, bool, Action, bool>[] buttons = null, int timeout = -1, Action defaultAction = null);

        void ShowAlertDialog(object sender, string title, string description, Tuple<string, bool, Action, bool>[] buttons = null, int timeout = -1, Action defaultAction = null);
    }
}
