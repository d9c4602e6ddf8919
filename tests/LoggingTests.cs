/*
 * Exercises CLog's file logs: level filtering, the banner, behaviour after closing, rolling and
 * pruning by size, and writes from several threads, plus LogDecorator and CLog.Format. Each test
 * builds a catalog name from a fresh Guid, so its files under LogFileDirectory can be found by
 * pattern and never mix with another test's. RecordingLog captures entries wherever a test needs
 * to read what a caller logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BralaNor.RaldaNix.Utilities.Configuration;
using NorraTix;
using Xunit;

namespace NorraTix.Tests
{
    /// <summary>
    /// Keeps every entry it is handed, so a test can read what a caller logged.
    /// </summary>
    internal class RecordingLog : ILogWriter
    {
        /// <summary>
        /// Each entry keeps only a message and a level; the overloads that take an exception record
        /// just the message, at Error or at the given level.
        /// </summary>
        public readonly List<Tuple<string, LogLevel>> Entries = new List<Tuple<string, LogLevel>>();
        /// <summary>
        /// The level is ignored, so every entry is recorded whatever level a caller sets.
        /// </summary>
        public void SetLoggingLevel(LogLevel pLoggingLevel) { }
        public void Log(String msg, LogLevel msgLevel) { Entries.Add(Tuple.Create(msg, msgLevel)); }
        public void Log(String msg, Exception ex) { Log(msg, LogLevel.Error); }
        public void Log(Exception ex) { Log("", LogLevel.Error); }
        public void Log(String msg, LogLevel msgLevel, Exception ex) { Log(msg, msgLevel); }
        public void Log(String msg, LogLevel msgLevel, Exception ex, bool forceLogging) { Log(msg, msgLevel); }
    }

    public class LoggingTests
    {
        private static string NewCatalog(string pPrefix)
        {
            // The log folder is created before any log is made, as Program also does.
            Directory.CreateDirectory(ConfigManagerDll.LogFileDirectory);
            return pPrefix + Guid.NewGuid().ToString("N");
        }

        private static FileInfo[] LogFiles(string pCatalog)
        {
            return new DirectoryInfo(ConfigManagerDll.LogFileDirectory).GetFiles(pCatalog + ".*.log.txt")
                .OrderBy(f => long.Parse(f.Name.Split('.')[1])).ToArray();
        }

        [Fact]
        public void StandardLogWritesBannerAndFiltersByLevel()
        {
            string catalog = NewCatalog("FileLog");
            ILogWriter log = CLog.MakeStandardLog(catalog);
            log.Log("trace entry dropped", LogLevel.Trace);
            log.Log("info entry kept", LogLevel.Info);
            log.Log("trace entry with exception kept", LogLevel.Trace, new InvalidOperationException("boom"));
            ((CLog)log).Close();
            // Logging after Close must neither throw nor reach the file.
            log.Log("entry after close", LogLevel.Info);

            FileInfo file = Assert.Single(LogFiles(catalog));
            Assert.Matches("^" + catalog + @"\.\d+\.log\.txt$", file.Name);
            string text = File.ReadAllText(file.FullName);
            Assert.Contains("NorraTix CREATED - CatalogName: ", text);
            Assert.DoesNotContain("trace entry dropped", text);
            Assert.Contains("info entry kept", text);
            Assert.Contains("trace entry with exception kept", text);
            Assert.Contains("EXCEPTION : boom", text);
            Assert.DoesNotContain("entry after close", text);
        }

        [Fact]
        public void WritingPastMaxLenRollsAndPrunesToMaxRolls()
        {
            string catalog = NewCatalog("RollLog");
            ILogWriter log = CLog.MakeStandardLog(catalog);
            // The first file already exists as soon as the log is made, before any entry is
            // written.
            string firstFile = LogFiles(catalog)[0].Name;
            // 150 entries of about 90 characters each go past App.config's LogFileMaxLen, so the
            // log rolls; only two files remain, the first has been pruned, and the newest holds
            // entry 149.
            for (int i = 0; i < 150; i++)
                log.Log("entry " + i + " " + new string('x', 80), LogLevel.Info);
            ((CLog)log).Close();

            FileInfo[] files = LogFiles(catalog);
            Assert.Equal(2, files.Length);
            Assert.DoesNotContain(firstFile, files.Select(f => f.Name));
            Assert.Contains("entry 149 ", File.ReadAllText(files[1].FullName));
        }

        /// <summary>
        /// A lost or broken entry shows only in some runs, so the same race is run 20 times. The
        /// 48 entries stay under App.config's LogFileMaxLen, so each round keeps one file.
        /// </summary>
        [Fact]
        public void EntriesFromSeveralThreadsAreAllWrittenWhole()
        {
            for (int round = 0; round < 20; round++)
            {
                string catalog = NewCatalog("ThreadLog");
                ILogWriter log = CLog.MakeStandardLog(catalog);
                // The barrier releases all four threads together, so their writes really overlap.
                Barrier start = new Barrier(4);
                Thread[] threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
                {
                    start.SignalAndWait();
                    for (int i = 0; i < 12; i++)
                        log.Log("thread " + t + " entry " + i, LogLevel.Info);
                })).ToArray();
                foreach (Thread thread in threads) thread.Start();
                foreach (Thread thread in threads) thread.Join();
                ((CLog)log).Close();

                string[] lines = File.ReadAllLines(Assert.Single(LogFiles(catalog)).FullName);
                // One banner line plus 4 threads times 12 entries gives 49 lines; each entry line
                // must match in full, so an interleaved or lost write fails the round.
                Assert.Equal(49, lines.Length);
                Assert.All(lines.Skip(1), line => Assert.Matches(@" Info +: thread \d entry \d+$", line));
            }
        }

        [Fact]
        public void DecoratorPrefixesEachMessageAndRefusesEmptyPrefix()
        {
            RecordingLog inner = new RecordingLog();
            ILogWriter decorator = new LogDecorator("[svc]", inner);
            decorator.Log("hello", LogLevel.Info);
            Assert.Equal(Tuple.Create("[svc] hello", LogLevel.Info), inner.Entries.Last());

            // An empty prefix is refused at construction with ArgumentException.
            Assert.Throws<ArgumentException>(() => new LogDecorator("", inner));
        }

        [Fact]
        public void FormatKeepsDefinedBitsAndCatalogNameRefusesPeriods()
        {
            // The string is read as a number whose set bits become flags: 12 is expected to equal
            // Info | Error, and null gives None.
            Assert.Equal(LogLevel.Info | LogLevel.Error, CLog.Format("12"));
            Assert.Equal(LogLevel.None, CLog.Format(null));
            Exception ex = Assert.Throws<Exception>(() => CLog.MakeStandardLog("bad.name"));
            Assert.Contains("periods", ex.Message);
        }
    }
}
