/*
 * Collects incoming text, splits it into display lines and feeds them to a background thread that
 * regularly sends the current lines through SetForm.sharedMemory. append takes raw text, runs
 * keyword substitution on text without '[', echoes it through SetText, and breaks it at
 * newLineFlag and at Setting.lineSize into entries that addInfo2List puts on the static
 * synchronized list. startShow launches showCore, which on each pass expires entries shown longer
 * than Setting.showSecond and keeps only the newest Setting.lines entries through getShowString.
 * It sends them joined, or Setting.nothingShowString when none remain. The running flag, list and
 * keywords are static, so all instances share one display queue and one stop switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using CalabashTools;
using ZimuBLL;
using System.Threading;
namespace Zimu
{
    public class ControlBLL
    {
        /// <summary>
        /// Per instance, set by startDanmu and cleared by stop, unlike the static isRunning that
        /// actually controls the display loop.
        /// </summary>
        private bool isStart = false;
        private string tempString = "";
        // 最大显示时间，到了一定时间如果没有收到新的弹幕，就使用一个空的换行，然后再放出来
        private int maxShowSecond = 3;
        /// <summary>
        /// Set by addInfo2List each time an entry is queued; showCore subtracts it from
        /// Common.GetTimeStamp and compares the gap with maxShowSecond.
        /// </summary>
        private long lastShowTimestamp = 0;

        /// <summary>
        /// Static, so stop or stopShow on any instance ends the display loop, and startShow reads
        /// it to decide whether a new thread is needed.
        /// </summary>
        private static bool isRunning = false;

        public static Random random = new Random();
        //显示list
        public static ArrayList list = ArrayList.Synchronized(new ArrayList());
        //new Line Flag
        public static string newLineFlag = Encrypt.TEXT("[end]");
        //keywords
        public static Dictionary<string, string> keywords = new Dictionary<string, string>();
        /// <summary>
        /// One queued display line; sendTime starts at creation but showCore resets it when the
        /// entry is first shown, so Setting.showSecond counts from first display.
        /// </summary>
        public class Data
        {
            public string thankString;
            public long sendTime;
            public bool isShowed;
            public Data()
            {
                thankString = "";
                sendTime = Common.GetTimeStamp();
            }
        }
        /// <summary>
        /// SetText calls this with each message, and a false return keeps that message from being
        /// sent to sharedMemory.
        /// </summary>
        public delegate bool ReportCallback(string text);
        private delegate void SetTextCallback(string text);
        public ReportCallback reportCallback = null;
        public static string testTime = "";

        public void start()
        {
            //启动弹幕
            startDanmu();
        }
        /// <summary>
        /// Clearing the flags makes showCore leave its loop within one sleep slice; the thread is
        /// not joined.
        /// </summary>
        public void stop()
        {
            isStart = false;
            isRunning = false;
        }

        /// <summary>
        /// 启动弹幕
        /// </summary>
        public void startDanmu()
        {
            isStart = true;
            startShow();
        }

        /// <summary>
        /// 向弹幕添加新的字字符串
        /// </summary>
        /// <param name="s"></param>
        public void append(string s)
        {
            // Any exception, including the one s.Trim() raises for null input, is logged by the
            // catch and the text is dropped.
            try
            {
                if (string.IsNullOrEmpty(s.Trim()))
                {
                    return;
                }
                if (s.IndexOf("<-ERROR->") >= 0)
                {
                    SetText(s);
                    return;
                }
                // Only text without '[' is filtered and echoed; with a substitution the echo shows
                // both forms, e.g. keywords {"foo":"bar"} and "foo x" reports "foo x->bar x" and
                // processing continues with "bar x".
                if (s.IndexOf("[") < 0)
                {
                    bool find = false;
                    string old = s;
                    s = filter(s, out find);
                    if (find)
                    {
                        SetText(old + "->" + s);
                    }
                    else
                    {
                        SetText(s);
                    }
                }
                
                if (s.Equals(Encrypt.TEXT("[dealwith]")))
                {
                    // The processing marker only changes tempString and queues nothing.
                    tempString = Encrypt.TEXT("正在识别中...");
                    return;
                }
                //直接换行
                if (s.Equals(newLineFlag))
                {
                    return;
                }
                //是否包含直接换行
                if (s.Contains(newLineFlag))
                {
                    tempString = string.Empty;
                    //截取换行符前的字符串
                    lineString += s.Substring(0, s.IndexOf(newLineFlag));
                    //增加一个处理多行的情况
                    if (Setting.lines > 1)
                    {
                        int i = 0;
                        while (lineString.Length > Setting.lineSize)
                        {
                            i ++;
                            addInfo2List(lineString.Substring(0, Setting.lineSize));
                            lineString = lineString.Substring(Setting.lineSize);
                            // The guard stops after 101 chunks; whatever remains, even if still
                            // longer than lineSize, is then queued as one entry.
                            if (i > 100)
                            {
                                break;
                            }
                        }
                    }
                    else if (lineString.Length > Setting.lineSize)
                    {
                        // With a single display line the text is cut to lineSize and the rest is
                        // discarded.
                        lineString = lineString.Substring(0, Setting.lineSize);
                    }
                    
                    addInfo2List(lineString);
                    lineString = "";
                    //获取剩下的，然后再次调用
                    string nextString = s.Substring(s.IndexOf(newLineFlag) + newLineFlag.Length);
                    // An empty remainder returns at the blank check, which ends the recursion.
                    append(nextString);
                }
                else
                {
                    lineString = s;
                    if (Setting.lines > 1)
                    {
                        //增加一个处理多行的情况
                        int i = 0;
                        while (lineString.Length > Setting.lineSize)
                        {
                            i++;
                            addInfo2List(lineString.Substring(0, Setting.lineSize));
                            lineString = lineString.Substring(Setting.lineSize);
                            if (i > 100)
                            {
                                break;
                            }
                        }
                        addInfo2List(lineString);
                    }
                    else
                    {
                        //单行
                        if (lineString.Length > Setting.lineSize)
                        {
                            lineString = lineString.Substring(0, Setting.lineSize);
                        }
                        addInfo2List(lineString);
                    }
                }
            }
            catch (Exception ee)
            {
                Common.Log(ee);
            }
        }

        /// <summary>
        /// 显示错误
        /// </summary>
        /// <param name="s"></param>
        public void showError(string s)
        {
            // Error text is queued as an ordinary display entry rather than sent to the control
            // panel.
            s = Encrypt.TEXT("发生错误:") + s;
            addInfo2List(s);
        }

        public void addInfo2List(string s)
        {
            if (string.IsNullOrEmpty(s.Trim()))
            {
                return;
            }
            // Error-marked text goes to SetText instead of the list and leaves lastShowTimestamp
            // unchanged.
            if (s.IndexOf("<-ERROR->") >= 0)
            {
                SetText(s);
                return;
            }
            // Stamping here restarts showCore's idle timer.
            lastShowTimestamp = Common.GetTimeStamp();
            Data data = new Data();
            data.thankString = s;
            list.Add(data);
        }
        private void SetText2(string text)
        {
            SetText(text);
        }

        /// <summary>
        /// 在控制面板上显示消息
        /// </summary>
        /// <param name="text"></param>
        public void SetText(string text)
        {
            // The null check short-circuits, so with no callback every message is sent.
            if (reportCallback == null || reportCallback(text))
            {
                SetForm.sharedMemory.Send(text);
            }
        }

        /// <summary>
        /// 向框中输出内容
        /// </summary>
        /// <param name="message"></param>
        public void report(string message)
        {
            SetText(message);
        }

        //错误消息
        public void error(string message)
        {
            // Errors only go to the log file, not to the panel or the display list.
            writeLog(message);
        }

        /// <summary>
        /// 向文件中写入日志
        /// </summary>
        /// <param name="str"></param>
        private void writeLog(string str)
        {
            // The directory is created first because File.AppendAllText creates a missing file but
            // not a missing directory; text is written in the system default encoding.
            if (!System.IO.Directory.Exists(Encrypt.TEXT("log")))
            {
                System.IO.Directory.CreateDirectory(Encrypt.TEXT("log"));
            }
            System.IO.File.AppendAllText(Encrypt.TEXT("log/data.txt"), str + Encrypt.TEXT("\r\n"), Encoding.Default);
        }

        /// <summary>
        /// 使用线程刷新显示的内容
        /// </summary>
        public void startShow()
        {
            // A new thread starts when none exists or the loop was stopped; if a loop is already
            // running only the flag is set.
            if (showThread == null || !isRunning)
            {
                isRunning = true;
                showThread = new Thread(showCore);
                showThread.Start();
            }
            else
            {
                isRunning = true;
            }
        }
        /// <summary>
        /// Only the shared running flag is cleared; isStart is left as it is.
        /// </summary>
        public void stopShow()
        {
            isRunning = false;
        }
        private void showCore()
        {
            // The loop checks isRunning and rests ten times 20 ms between passes, so a pass runs
            // about every 200 ms and a stop takes effect within about 20 ms. A loop whose thread a
            // later startShow has replaced ends as well.
            while (isRunning && showThread == Thread.CurrentThread)
            {
                try
                {
                    long now = Common.GetTimeStamp();
                    testTime = Common.GetTimeHHMMSS();
                    //如果横线出现时间过长，就会在最后插入一行再显示。
                    if (now - lastShowTimestamp > maxShowSecond)
                    {
                        append(newLineFlag);
                    }
                    ArrayList showList = new ArrayList();
                    ArrayList removeList = new ArrayList();
                    for (int i = 0; i < list.Count; i++)
                    {
                        Data one = (Data)list[i];
                        long nowTime = Common.GetTimeStamp();
                        // Entries already shown and older than showSecond are dropped, e.g.
                        // showSecond 5 and first shown at 100 means removal on a pass at 106;
                        // showSecond 0 or less leaves removal to getShowString.
                        if (one.isShowed && Setting.showSecond > 0 && (nowTime - one.sendTime) > Setting.showSecond)
                        {
                            removeList.Add(one);
                            continue;
                        }
                        else
                        {
                            showList.Add(one);
                            if (!one.isShowed)
                            {
                                one.isShowed = true;
                                // Marking happens on the first pass that sees the entry, so expiry
                                // is measured from display, not from queuing.
                                one.sendTime = nowTime;
                            }
                        }
                    }
                    // Removal waits until after the scan so the indexed loop over list is not
                    // shifted while it runs.
                    for(int i = removeList.Count-1;i >= 0;i--)
                    {
                        list.Remove(removeList[i]);
                    }
                    string shows = getShowString(showList);
                    // An empty result still sends nothingShowString, so the display is overwritten
                    // instead of keeping stale lines.
                    if (!string.IsNullOrEmpty(shows))
                    {
                        SetForm.sharedMemory.Send(shows);
                    }
                    else
                    {
                        SetForm.sharedMemory.Send(Setting.nothingShowString);
                    }
                }
                catch (Exception e)
                {
                    // The exception message goes to the log file and the loop carries on with its
                    // next pass.
                    error(e.Message);
                }
                for (int i = 0; i < 10; i++)
                {
                    if (!isRunning)
                    {
                        break;
                    }
                    Thread.Sleep(20);
                }
            }
        }
        /// <summary>
        /// 过滤信息
        /// </summary>
        /// <param name="showList"></param>
        /// <returns></returns>
        public static string getShowString(ArrayList showList)
        {
            string returnThankString = "";
            int first = 0;
            if (showList.Count > Setting.lines)
            {
                first = showList.Count - (int)Setting.lines;
                for (int i = 0; i < first; i++)
                {
                    // Removal is from the static list, not from showList, so the dropped entries
                    // never show again.
                    list.Remove(showList[i]);
                }
            }
            for (int i = first; i < showList.Count; i++)
            {
                Data one = (Data)showList[i];
                returnThankString += one.thankString;
                if (i != showList.Count - 1)
                {
                    // The separator goes between lines only, none after the last.
                    returnThankString += Encrypt.TEXT("\r\n");
                }

            }

            return returnThankString;
        }

        /// <summary>
        /// Picks one random non-blank line of s and expands its placeholder token, falling back to
        /// defaultS when s has no usable line.
        /// </summary>
        public static string getRandomThanksString(string s, string defaultS)
        {
            string all = s.Trim();
            string[] allSplit = all.Split('\n');
            ArrayList limitList = new ArrayList();
            for (int i = 0; i < allSplit.Length; i++)
            {
                // Kept lines are not trimmed, so for "a\r\n\r\nb" the split gives "a\r", "\r" and
                // "b", the blank "\r" is skipped and "a\r" keeps its carriage return.
                if (allSplit[i] != null && allSplit[i].Trim().Length > 0)
                {
                    limitList.Add(allSplit[i]);
                }
            }
            int max = limitList.Count;
            string returnStr = "";
            if (max >= 1)
            {
                // Random.Next excludes the upper bound, so index runs from 0 to max - 1.
                int index = random.Next(0, max);
                returnStr = (string)limitList[index];
                returnStr = returnStr.Replace(Encrypt.TEXT("{换行}"), Encrypt.TEXT("\r\n"));
            }
            else
            {
                returnStr = defaultS;
            }
            return returnStr;
        }

        //跟踪显示文章信息的线程
        private Thread showThread = null;
        public ControlBLL()
        {
        }
        /// <summary>
        /// Holds text between calls on the marker path of append, which adds to it before flushing.
        /// </summary>
        private string lineString = "";
        /// <summary>
        /// Replaces every keyword key found in msg with its value and reports through find whether
        /// any matched.
        /// </summary>
        private string filter(string msg, out bool find)
        {
            string returnString = msg;
            find = false;
            try
            {
                foreach (KeyValuePair<string, string> one in keywords)
                {
                    // Presence is tested on the original msg but replacement runs on the
                    // accumulating result, in dictionary enumeration order; e.g. {"a":"b","b":"c"}
                    // with "ab" gives "bb" and then "cc".
                    if (msg.IndexOf(one.Key) >= 0)
                    {
                        returnString = returnString.Replace(one.Key, one.Value);
                        find = true;
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception the text replaced so far is returned, with find showing only the
                // matches made before it.
                Common.Log(e);
            }
            return returnString;
        }
    }
}
