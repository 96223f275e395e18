/*
 * Stores every written entry in Entries and then raises Logged with it, synchronously, on the
 * writer's thread. The helper methods differ only in the level and status they pass to Write.
 */
using System;
using System.Collections.Generic;

namespace Telrerex.Engine.Components
{
    /// <summary>
    /// Keeps the log entries and tells whoever listens about each new one.
    /// </summary>
    public class Logger
    {
        public LogLevel Level { get; set; }
        public List<GameLogEntry> Entries { get; private set; }

        public event Action<GameLogEntry> Logged;

        public Logger(LogLevel level)
        {
            this.Level = level;
            this.Entries = new List<GameLogEntry>();
        }

        public void WriteSystem(string format, params object[] args) { Write(LogLevel.System, LogStatus.None, format, args); }
        public void WriteError(string format, params object[] args) { Write(LogLevel.Error, LogStatus.None, format, args); }
        public void WriteWarn(string format, params object[] args) { Write(LogLevel.Warn, LogStatus.None, format, args); }
        public void WriteInfo(string format, params object[] args) { Write(LogLevel.Info, LogStatus.None, format, args); }
        public void WriteInfoSuccess(string format, params object[] args) { Write(LogLevel.Info, LogStatus.Success, format, args); }
        public void WriteInfoError(string format, params object[] args) { Write(LogLevel.Info, LogStatus.Error, format, args); }
        public void WriteDebug(string format, params object[] args) { Write(LogLevel.Debug, LogStatus.None, format, args); }
        public void WriteTrace(string format, params object[] args) { Write(LogLevel.Trace, LogStatus.None, format, args); }

        private void Write(LogLevel level, LogStatus status, string format, object[] args)
        {
            // The format is used only when there are arguments, so a message with braces and no
            // arguments, such as "{x}", is kept as written.
            GameLogEntry entry = new GameLogEntry() { Level = level, Status = status, Message = args.Length > 0 ? string.Format(format, args) : format };
            // Locks the list against concurrent writers; code that reads Entries from another
            // thread would need the same lock.
            lock (this.Entries)
                this.Entries.Add(entry);

            // Raised outside the lock, so a handler that writes to the log again does not run
            // while the lock is held.
            if (this.Logged != null)
                this.Logged(entry);
        }
    }
}
