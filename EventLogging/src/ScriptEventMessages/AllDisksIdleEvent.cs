/*
 * Message for the all-disks-idle event. It has no fields and serializes as {}.
 */
namespace EventLogging.Interfaces.ScriptEventMessages
{
    class AllDisksIdleEvent : EventBase
    {
    }
}
