using System;
using System.IO;
using System.Xml;
using BralaNor.RaldaNix.Utilities.Configuration;
using BralaNor.RaldaNix.Utilities.Posting;
using NorraTix;

namespace Example
{
    /// <summary>
    /// Posts the XML file named on the command line to the address in App.config, with retries.
    /// </summary>
    public class Program
    {
        public static void Main(string[] pArgs)
        {
            Directory.CreateDirectory(ConfigManagerDll.LogFileDirectory);
            ILogWriter fileLog = CLog.MakeStandardLog("Example");
            ILogWriter consoleLog = CLog.ConsoleLog;

            string strAddress = ConfigManagerDll.GetAppConfigValue("PostAddress", "http://127.0.0.1:8765/");
            int iAttempts = ConfigManagerDll.GetAppConfigValue("PostMaxSendAttempts", 3, consoleLog);
            int iDelay = ConfigManagerDll.GetAppConfigValue("PostRetryDelaySeconds", 2, consoleLog);
            string strSaveDir = ConfigManagerDll.GetAppConfigDirectoryPath("ResponseSaveDirectory", null, true);

            XmlDocument doc = new XmlDocument();
            doc.Load(pArgs[0]);
            PostInfoBuilder builder = new PostInfoBuilder();
            builder.Name = Path.GetFileName(pArgs[0]);
            builder.Tag = doc.DocumentElement.Name;
            builder.Data = doc;

            HttpPoster httpPoster = new HttpPoster();
            if (strSaveDir != null)
                httpPoster.ResponseSaveDirectory = new DirectoryInfo(strSaveDir);
            IPoster poster = new SynchronousRetryPoster(httpPoster, iAttempts, TimeSpan.FromSeconds(iDelay));

            consoleLog.Log(String.Format("Posting {0} to {1}, up to {2} attempts", builder.Name, strAddress, iAttempts), LogLevel.Info);
            PostResult result = poster.SendPost(new HttpPostDestination(new Uri(strAddress)), builder.MakePostInfo(), fileLog);
            fileLog.Log(String.Format("Result: {0} {1}", result.Status, result.Info), LogLevel.Info);

            Console.WriteLine("Status: " + result.Status);
            Console.WriteLine("Info: " + result.Info);
            // Exit rather than return: on return, Mono can wait up to half a minute for an idle
            // thread-pool worker that the failed connects left behind.
            Environment.Exit(result.Status == PostStatus.Success ? 0 : 1);
        }
    }
}
