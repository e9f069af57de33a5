using System;

// Stand-in for the EventLogManaged event-log helper, which Linux lacks: each entry is written as
// one line on standard error.
namespace EventLogManaged
{
    public enum EventLogEntryType
    {
        Information,
    }

    public enum EventId
    {
        General,
    }

    public static class EventLogHelper
    {
        public static void WriteEntry(string message)
        {
            WriteEntry(message, EventLogEntryType.Information, EventId.General);
        }

        public static void WriteEntry(string message, EventLogEntryType type, EventId eventId)
        {
            Console.Error.WriteLine("{0} {1}: {2}", type, eventId, message.Replace(Environment.NewLine, " "));
        }
    }
}
