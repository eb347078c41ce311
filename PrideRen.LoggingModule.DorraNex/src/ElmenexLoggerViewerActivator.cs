/*
 * Toggles the log viewer window from input that is polled every frame. In the editor, pressing L
 * while Ctrl or Alt is held flips the window. A two-finger swipe down opens it and a swipe up
 * closes it, and only the gesture matching the current visibility is polled. SetViewerActive
 * publishes the new state through ElmenexLoggerViewerToggleEvent, creates the window from the
 * "LoggerViewer" resource on its first call and gives it the logger, then shows or hides it. The
 * window is destroyed together with this component.
 */
using UnityEngine;
using System;
using PrideRen.EventModel;
using PrideRen.LoggingModule.BelbeFen;

namespace PrideRen.LoggingModule.DorraNex
{
    public class ElmenexLoggerViewerActivator: MonoBehaviour
    {
        public ElmenexLogger ElmenexLogger { get; set; }

        private TwoFingerGesture _twoFingerGestureOn;
        private TwoFingerGesture _twoFingerGestureOff;

        private bool _nextIsLogShown;
        private bool _isLogShown;
        private GameObject loggerViewer;

        private void Awake()
        {
            // Keeps the host, and with it the gesture tracking, alive across scene loads.
            DontDestroyOnLoad(gameObject);
            _twoFingerGestureOn = new TwoFingerGesture(MovementDirection.Down);
            _twoFingerGestureOff = new TwoFingerGesture(MovementDirection.Up);
        }

        private void OnDestroy()
        {
            Destroy(loggerViewer);
        }

        /// <summary>
        /// Запуск ли консоли вывода логов.
        /// </summary>
        /// <param name="value"></param>
        public void SetViewerActive(bool value)
        {
            _isLogShown = value;
            GlobalEvents.GetEvent<ElmenexLoggerViewerToggleEvent>().Publish(_isLogShown);
            // The window is created on the first call only. Later calls just change its active
            // state.
            if (loggerViewer == null)
            {
                loggerViewer = GameObject.Instantiate((Resources.Load("LoggerViewer") as GameObject));
                var logView = loggerViewer.GetComponent<UIDELogger>();
                // If the prefab has no UIDELogger, the window is still shown but receives no
                // logger.
                if (logView != null)
                {
                    logView.deLogger = ElmenexLogger;
                }
            }
            loggerViewer.SetActive(_isLogShown);
        }

        private void Update()
        {
            try
            {
                // Starts from the current state, so the window changes only when input below asks
                // for it.
                _nextIsLogShown = _isLogShown;
                if (Application.isEditor && Input.GetKeyUp(KeyCode.L))
                {
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
                        Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                    {
                        _nextIsLogShown = !_isLogShown;
                    }
                }

                if (_isLogShown)
                {
                    if (_twoFingerGestureOff.IsHappened())
                    {
                        _nextIsLogShown = false;
                    }
                }
                else
                {
                    if (_twoFingerGestureOn.IsHappened())
                    {
                        _nextIsLogShown = true;
                    }
                }

                // SetViewerActive, and with it the event, runs only when the requested state
                // differs from the current one.
                if (_isLogShown != _nextIsLogShown)
                {
                    SetViewerActive(_nextIsLogShown);
                }
            }
            catch (Exception ex)
            {
                Logs.AddFormat("LogViewerExample.Update() Exception: {0}", LoggerLevel.ERROR, ex.Message);
            }
        }
    }
}
