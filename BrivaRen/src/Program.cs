/*
 * Reads settings, builds the Innovator helper and stops unless ConsumeLicense succeeds, then runs
 * scheduler rounds forever, waiting RoundPeriod seconds after each round.
 */
using System;
using System.IO;
using System.Xml;
using ArasES_TaskManager;
using ElraBex;

namespace BrivaRen
{
    /// <summary>
    /// The search agent: reads service.config beside the program, connects to Innovator, checks the licence
    /// and runs the scheduler's rounds.
    /// </summary>
    public static class Program
    {
        private const int RoundPeriod = 30;
        private const string SettingXPath = "/configuration/appSettings/add[@key='{0}']/@value";

        public static int Main()
        {
            var config = new XmlDocument();
            config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service.config"));
            // A key missing from appSettings reads as an empty string.
            Func<string, string> setting = sKey => config.SelectSingleNode(string.Format(SettingXPath, sKey))?.Value ?? string.Empty;

            Delegate logger = new Action<string, string, string>(AppContext.WriteHelperLogMsg);
            var arasHelper = new ArasHelper(logger, setting("InnovatorUrl"), setting("Database"), setting("Login"), setting("Password"));
            // Without a licence the logs are pushed and the process exits with code 1 before any
            // round runs.
            if (!arasHelper.ConsumeLicense())
            {
                ServiceLogger.Instance.PushLogs();
                return 1;
            }

            // ArasHelper gets the plain password, while TaskManager gets its CalcMD5 hash.
            var taskManager = new TaskManager(logger, arasHelper, setting("AgentId"), setting("Login"),
                arasHelper.CalcMD5(setting("Password")), setting("Database"));
            while (true)
            {
                // An exception from a round is not caught here and ends Main.
                taskManager.RunRound();
                AppSleep.ForSeconds(RoundPeriod);
            }
        }
    }
}
