using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace EvteTo.Agent.Utilities
{
    /// <summary>
    /// Writes to the Burn log. Lines logged before the engine is set are kept and written when it
    /// is set.
    /// </summary>
    class LogUtil
    {
        private static readonly object logLock = new object();
        private static readonly List<string> pendingLines = new List<string>();
        private static Engine engine;

        public static void SetEngine(Engine bootstrapperEngine)
        {
            lock (logLock)
            {
                engine = bootstrapperEngine;
                foreach (string line in pendingLines)
                {
                    engine.Log(LogLevel.Standard, line);
                }
                pendingLines.Clear();
            }
        }

        public static void Log(string message)
        {
            lock (logLock)
            {
                if (engine == null)
                {
                    pendingLines.Add(message);
                }
                else
                {
                    engine.Log(LogLevel.Standard, message);
                }
            }
        }
    }
}
