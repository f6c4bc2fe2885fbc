/*
 * Message for the app-started event. It adds no fields and serializes as {}.
 */
using Localization;
using Newtonsoft.Json;

namespace EventLogging.Interfaces.ScriptEventMessages
{
    class AppStartedEvent : EventBase
    {
    }
}
