/*
 * xUnit tests for ControlBLL. Each test runs against ControlBLL's static list and keywords, and
 * the shared Setting values. The constructor resets that state and the caption before every test,
 * and Dispose stops the control afterwards. Tests feed text through append, report or the list
 * helpers. They then check the reports that were collected, the queued list, or the caption that
 * waitFor reads back from the shared memory file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;
using ZimuBLL;
namespace Zimu.Tests
{
    /// <summary>
    /// ControlBLL's state is static, so these tests share one class, run one at a time and clear
    /// that state before each.
    /// </summary>
    public class ControlBLLTests : IDisposable
    {
        private ControlBLL control = new ControlBLL();
        /// <summary>
        /// Collects every text given to reportCallback, because the constructor's callback adds it
        /// and returns true.
        /// </summary>
        private List<string> reports = new List<string>();

        public ControlBLLTests()
        {
            ControlBLL.list.Clear();
            ControlBLL.keywords.Clear();
            Setting.lines = 2;
            Setting.lineSize = 20;
            Setting.showSecond = 0;
            Setting.nothingShowString = "";
            // Blanks the caption so that waitFor cannot match text left by an earlier test.
            SetForm.sharedMemory.Send("");
            control.reportCallback = text =>
            {
                reports.Add(text);
                return true;
            };
        }

        public void Dispose()
        {
            control.stop();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Waits up to the given seconds for the caption to become expected, and returns the
        /// caption last read.
        /// </summary>
        private static string waitFor(string expected, int seconds)
        {
            string caption = "";
            // Polls every 50 ms, up to seconds * 20 reads. For example, 2 seconds allows 40 reads.
            // The loop stops early on a match, and a seconds value of 0 returns "" without
            // reading.
            for (int i = 0; i < seconds * 20 && caption != expected; i++)
            {
                Thread.Sleep(50);
                byte[] bytes = File.ReadAllBytes(SetForm.sharedMemory.path);
                // The text ends at the first zero byte, which Send writes after the UTF-8 text.
                caption = Encoding.UTF8.GetString(bytes, 0, Array.IndexOf(bytes, (byte)0));
            }
            return caption;
        }

        [Fact]
        public void captionLinesShowTheNewestLines()
        {
            control.append("   ");
            // Text that is only whitespace queues nothing.
            Assert.Empty(ControlBLL.list);
            Setting.lineSize = 10;
            control.start();
            control.append("abcdefghij0123456789ABCDEFGHIJ[end]");
            // With lineSize 10, the 30 characters make three lines, and lines = 2 leaves the last
            // two on show.
            Assert.Equal("0123456789\r\nABCDEFGHIJ", waitFor("0123456789\r\nABCDEFGHIJ", 2));
            Setting.lines = 1;
            control.append("klmnopqrstuvw[end]");
            Assert.Equal("klmnopqrst", waitFor("klmnopqrst", 2));
            // Appends while the display thread drops older lines leave the list whole, so the
            // newest line shows.
            for (int n = 1; n <= 100000; n++)
            {
                control.append(n + "[end]");
                // Pausing 1 ms every 50 appends lets the display pass interleave with the appends.
                if (n % 50 == 0)
                {
                    Thread.Sleep(1);
                }
            }
            Assert.Equal("100000", waitFor("100000", 2));
        }

        [Fact]
        public void shownLineExpires()
        {
            Setting.showSecond = 1;
            Setting.nothingShowString = "-";
            control.start();
            control.append("bye[end]");
            Assert.Equal("bye", waitFor("bye", 2));
            // With showSecond 1, the line expires and nothingShowString replaces it, so this waits
            // up to 5 seconds.
            Assert.Equal("-", waitFor("-", 5));
        }

        [Fact]
        public void keywordsAreReplacedAndReported()
        {
            ControlBLL.keywords["foo"] = "bar";
            control.start();
            control.append("say foo");
            // The report takes the form "original->replaced".
            Assert.Contains("say foo->say bar", reports);
            Assert.Equal("say bar", waitFor("say bar", 2));
        }

        [Fact]
        public void falseReportCallbackKeepsTextOut()
        {
            control.reportCallback = text => false;
            control.report("hidden");
            // A callback that returns false leaves the caption blank, as the constructor set it.
            Assert.Equal("", waitFor("", 1));
        }

        [Fact]
        public void errorsAreReportedNotQueued()
        {
            control.append("mic <-ERROR-> lost");
            Assert.Equal(new[] { "mic <-ERROR-> lost" }, reports);
            Assert.Empty(ControlBLL.list);
            control.showError("x");
            // showError queues a Data whose thankString is the message after a fixed prefix.
            Assert.Equal("发生错误:x", ((ControlBLL.Data)Assert.Single(ControlBLL.list)).thankString);
        }

        [Fact]
        public void getShowStringKeepsTheNewestLines()
        {
            for (int i = 1; i <= 5; i++)
            {
                control.addInfo2List(i.ToString());
            }
            Setting.lines = 3;
            // A copy of the list is passed in. Five entries with lines = 3 give the last three,
            // and the list itself is trimmed to 3.
            Assert.Equal("3\r\n4\r\n5", ControlBLL.getShowString(new ArrayList(ControlBLL.list)));
            Assert.Equal(3, ControlBLL.list.Count);
        }

        [Fact]
        public void randomThanksSkipsBlankLines()
        {
            // Blank and whitespace lines are skipped, and {换行} becomes CRLF. When every line is
            // blank, the default "d" is returned.
            Assert.Equal("A\r\nB", ControlBLL.getRandomThanksString("\n  \nA{换行}B\n\n", "d"));
            Assert.Equal("d", ControlBLL.getRandomThanksString(" \n ", "d"));
        }

        [Fact]
        public void startShowsAndStopEnds()
        {
            control.start();
            control.append("hello[end]");
            Assert.Equal("hello", waitFor("hello", 1));
            control.stop();
            Thread.Sleep(50);
            control.append("again[end]");
            // After stop, the caption still reads "hello", which is the last value waitFor read
            // after 1 second.
            Assert.Equal("hello", waitFor("again", 1));
        }

        [Fact]
        public void errorIsLogged()
        {
            string message = "boom " + Guid.NewGuid();
            control.error(message);
            string[] log = File.ReadAllLines("log/data.txt");
            // The logged message is expected as the last line of log/data.txt.
            Assert.Equal(message, log[log.Length - 1]);
        }
    }
}
