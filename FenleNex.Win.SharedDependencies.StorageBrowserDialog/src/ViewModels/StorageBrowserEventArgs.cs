/*
 * Carries a request from the dialog to its caller: the kind of event, and an untyped payload whose
 * type depends on the view mode.
 */
using FenleNex.Win.SharedDependencies.StorageBrowser.Constants;
using System;

namespace FenleNex.Win.SharedDependencies.StorageBrowserDialog.ViewModels
{
    public class StorageBrowserEventArgs : EventArgs
    {
        public EventType EventType;
        public object EventData;
    }
}
