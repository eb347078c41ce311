using System;
using PrideRen;
using PrideRen.BasicEvents;
using PrideRen.DebugToolsUnity;
using PrideRen.EventModelUtils;
using PrideRen.Threading;
using PrideRen.Unity.Events;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UnityHost
{
    /// <summary>
    /// Does Unity's part for the engine scripts: registers the modules, puts the LiveLog prefab in
    /// the scene, runs the UnityEngine stand-in's frames and prints what LiveLog shows; quitting
    /// disposes the modules and the dispatcher so the process exits.
    /// </summary>
    public static class Program
    {
        const float FrameTime = 1f / 60;

        public static int Main(string[] args)
        {
            Screen.width = 1280;
            Screen.height = 720;
            Application.isEditor = true;

            // The file logger (003) registers here, before the events.
            if (!ElmenexModule.Register(new EventSystem()))
            {
                Console.Error.WriteLine("EventSystem failed to start");
                return 1;
            }
            // The log viewer (008) registers here, with the file logger.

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
                // The viewer (008) is opened here with Ctrl+L.
                PlayerLoop.RunFrame(FrameTime);
                if (label.text == shown) continue;
                shown = label.text;
                Console.WriteLine("LiveLog after frame {0} (alpha {1}):\n{2}\n", i + 1, canvasGroup.alpha, shown);
            }

            PlayerLoop.Quit();
            ElmenexModule.DisposeAll();
            BaseThreadDispatcher.Current.Dispose();
            return 0;
        }
    }
}
