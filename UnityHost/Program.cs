using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PrideRen;
using PrideRen.BasicEvents;
using PrideRen.DebugToolsUnity;
using PrideRen.EventModelUtils;
using PrideRen.LoggingModule.BelbeFen;
using PrideRen.LoggingModule.DorraNex;
using PrideRen.Threading;
using PrideRen.Unity.Events;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UnityHost
{
    /// <summary>
    /// Does Unity's part for the engine scripts: registers the modules, puts the LiveLog prefab in
    /// the scene, runs the UnityEngine stand-in's frames and prints what LiveLog shows, opens the
    /// log viewer with Ctrl+L and prints its rows; quitting disposes the modules and the dispatcher
    /// so the process exits. Its first argument names the log file (UnityHost.log in the temp
    /// folder by default).
    /// </summary>
    public static class Program
    {
        const float FrameTime = 1f / 60;
        /// <summary>Earlier logs kept beside the current one, as the viewer's file list shows them.</summary>
        const int LogRotationDepth = 3;

        public static int Main(string[] args)
        {
            Screen.width = 1280;
            Screen.height = 720;
            Application.isEditor = true;

            // The file logger comes first, so everything the other modules log reaches the file.
            ElmenexLogger logger = new ElmenexLogger(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "UnityHost.log"), LogRotationDepth);
            if (!ElmenexModule.Register(logger))
            {
                logger.Dispose();
                Console.Error.WriteLine("ElmenexLogger failed to start");
                return 1;
            }
            if (!ElmenexModule.Register(new EventSystem()))
            {
                ElmenexModule.DisposeAll();
                Console.Error.WriteLine("EventSystem failed to start");
                return 1;
            }
            if (!ElmenexModule.Register(new ElmenexLoggerViewer(logger)))
            {
                ElmenexModule.DisposeAll();
                Console.Error.WriteLine("ElmenexLoggerViewer failed to start");
                return 1;
            }
            Logs.Add("UnityHost started", Screen.width + "x" + Screen.height, LoggerLevel.INFO);

            GameObject liveLog = Object.Instantiate(Resources.Load("LiveLog") as GameObject);
            Text label = liveLog.transform.Find("bg/lbl").GetComponent<Text>();
            CanvasGroup canvasGroup = liveLog.GetComponent<CanvasGroup>();
            LiveLog.IsShowDebugInfo = true;

            int frame = 0;
            MainUpdate.GlobalSubscribe(() => LiveLog.Add("frame", (++frame).ToString(), LiveLog.UpdateMode.ShowLastUpdateTime));
            ScreenResizeEvent.GlobalSubscribe(() => LiveLog.Add("screen", Screen.width + "x" + Screen.height, true));
            UnityApplictionEvent.GlobalSubscribe(e => Console.WriteLine("quit event"), UnityApplictionEventType.ApplicationQuit);
            // Work done on another thread reports back on the main thread, as the engine scripts do.
            BaseThreadDispatcher.Current.PostBackgroundTask(() =>
                BaseThreadDispatcher.Current.PostTask(() => LiveLog.Add("worker", "done on the main thread")));

            string shown = null;
            for (int i = 0; i < 5; i++)
            {
                // The player turns the device on the fourth frame.
                if (i == 3)
                {
                    Screen.width = 720;
                    Screen.height = 1280;
                }
                PlayerLoop.RunFrame(FrameTime);
                if (label.text == shown) continue;
                shown = label.text;
                Logs.Add("LiveLog after frame " + (i + 1), shown, LoggerLevel.DEBUG);
                Console.WriteLine("LiveLog after frame {0} (alpha {1}):\n{2}\n", i + 1, canvasGroup.alpha, shown);
            }

            ShowLogViewer();

            PlayerLoop.Quit();
            ElmenexModule.DisposeAll();
            BaseThreadDispatcher.Current.Dispose();
            return 0;
        }

        /// <summary>
        /// The player opens the log viewer (008) with Ctrl+L in the editor; frames run at the frame
        /// rate until its list shows the last entry logged, then the host prints the visible rows,
        /// top first, with their background colour.
        /// </summary>
        static void ShowLogViewer()
        {
            Logs.Add("Opening the log viewer", LoggerLevel.WARNING);
            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetKey(KeyCode.L, true);
            Input.SetKey(KeyCode.L, false);
            PlayerLoop.RunFrame(FrameTime);
            Input.SetKey(KeyCode.LeftControl, false);

            UIDELogger viewer = GameObject.Find("LoggerViewer(Clone)").GetComponent<UIDELogger>();
            List<UIDELoggerEntry> rows = null;
            for (int i = 0; i < 300; i++)
            {
                Thread.Sleep((int)(FrameTime * 1000));
                PlayerLoop.RunFrame(FrameTime);
                rows = VisibleRows(viewer.carousel);
                if (rows.Count > 0 && rows[rows.Count - 1].title.text.Contains("]: Opening the log viewer")) break;
            }
            Console.WriteLine("Log viewer rows:");
            foreach (UIDELoggerEntry row in rows)
            {
                Console.WriteLine("{0}  [{1}]", row.title.text.TrimEnd(), row.background.color.ToHex());
            }
        }

        /// <summary>
        /// The drawn rows inside the list's viewport: rows hang from the content's top, one
        /// row height each.
        /// </summary>
        static List<UIDELoggerEntry> VisibleRows(UIDECarousel carousel)
        {
            float top = carousel.content.anchoredPosition.y;
            float bottom = top + ((RectTransform)carousel.transform).rect.height;
            List<UIDELoggerEntry> rows = new List<UIDELoggerEntry>();
            foreach (UIDELoggerEntry row in carousel.content.GetComponentsInChildren<UIDELoggerEntry>())
            {
                float rowTop = -row.rectTransform.offsetMax.y;
                if (row.title.text != null && rowTop >= top && rowTop < bottom) rows.Add(row);
            }
            rows.Sort((a, b) => b.rectTransform.offsetMax.y.CompareTo(a.rectTransform.offsetMax.y));
            return rows;
        }
    }
}
