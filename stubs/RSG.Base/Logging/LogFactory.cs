// Stands in for the studio's RSG.Base.Logging: an application log writing one line a message to its targets.
using System;
using System.Collections.Generic;
using System.IO;

namespace RSG.Base.Logging
{
    public class Log
    {
        private List<TextWriter> targets = new List<TextWriter>();

        internal void AddTarget(TextWriter target)
        {
            targets.Add(target);
        }

        internal void Close()
        {
            foreach (TextWriter target in targets)
                target.Flush();
            targets.Clear();
        }

        public void Message(String format, params Object[] args)
        {
            Write(String.Format(format, args));
        }

        public void Error(String format, params Object[] args)
        {
            Write("Error: " + String.Format(format, args));
        }

        public void Exception(Exception ex, String format, params Object[] args)
        {
            Write("Exception: " + String.Format(format, args) + ": " + ex.Message);
        }

        private void Write(String line)
        {
            foreach (TextWriter target in targets)
                target.WriteLine(line);
        }
    }

    public static class LogFactory
    {
        public enum ShutdownMode
        {
            Default
        }

        public static Log ApplicationLog { get; private set; }

        public static void Initialize()
        {
            ApplicationLog = new Log();
        }

        public static void CreateApplicationConsoleLogTarget()
        {
            ApplicationLog.AddTarget(Console.Out);
        }

        public static void ApplicationShutdown(ShutdownMode mode)
        {
            ApplicationLog.Close();
        }
    }
}
