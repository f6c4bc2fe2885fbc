/*
 * Common base type that lets RunScript accept any event message.
 */
using Newtonsoft.Json;

namespace EventLogging.Interfaces.ScriptEventMessages
{
    abstract class EventBase
    {
    }
}
