/*
 * Defines ordered log severity and outcome enums, and a plain entry class that pairs one level and
 * one status with a message.
 */
namespace Telrerex.Engine.Components
{
    public enum LogLevel : byte {
        System,
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Trace
    }

    public enum LogStatus : byte {
        None,
        Error,
        Success
    }
}

namespace Telrerex.Engine.Components
{
    public class GameLogEntry
    {
        public LogLevel Level;
        public LogStatus Status;
        public string Message;
    }
}
