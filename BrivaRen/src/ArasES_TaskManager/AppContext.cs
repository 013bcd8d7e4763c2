/*
 * Sends log lines to ServiceLogger in the form "Caller: message". The static method serves the
 * helpers through a (message, method, class) delegate and prefixes "Class.Method". The instance
 * methods take the method name from CallerMemberName unless one is given, and they choose the
 * logger channel by severity.
 */
using System.Runtime.CompilerServices;
using ElraBex;

namespace ArasES_TaskManager
{
    public static class AppConst
    {
        public enum LogSeverity
        {
            Trace,
            Verbose,
            Debug,
            Info,
            Information,
            Warn,
            Error,
            Failure,
            Fatal
        }
    }

    /// <summary>
    /// The context of the agent: writes the log of the agent and of its crawlers to the service log.
    /// </summary>
    public class AppContext
    {
        private const string MessagePattern = "{0}: {1}";

        /// <summary>
        /// The log method that the helpers take: message, method and class.
        /// </summary>
        public static void WriteHelperLogMsg(string sMessage, string sMethodName, string sClassName)
        {
            ServiceLogger.Instance.WriteLogMsg(string.Format(MessagePattern, sClassName + "." + sMethodName, sMessage));
        }

        /// <summary>
        /// With two strings this overload is chosen, because a string can't convert to LogSeverity,
        /// so the second string is the method name and severity is Info.
        /// </summary>
        public void WriteLogMsg(string sMessage, string sMethodName)
        {
            WriteLogMsg(sMessage, AppConst.LogSeverity.Info, sMethodName);
        }

        public void WriteLogMsg(string sMessage, AppConst.LogSeverity severity = AppConst.LogSeverity.Info, [CallerMemberName] string sMethodName = "")
        {
            string sLogMessage = string.Format(MessagePattern, sMethodName, sMessage);
            // Error, Failure and Fatal go to the error channel, Warn to the warning channel, and
            // Trace, Verbose, Debug, Info and Information all go to the plain log.
            switch (severity)
            {
                case AppConst.LogSeverity.Error:
                case AppConst.LogSeverity.Failure:
                case AppConst.LogSeverity.Fatal:
                    ServiceLogger.Instance.WriteLogErrorMsg(sLogMessage);
                    break;
                case AppConst.LogSeverity.Warn:
                    ServiceLogger.Instance.WriteLogWarningMsg(sLogMessage);
                    break;
                default:
                    ServiceLogger.Instance.WriteLogMsg(sLogMessage);
                    break;
            }
        }
    }
}
