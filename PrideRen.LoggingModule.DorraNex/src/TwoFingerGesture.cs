/*
 * Detects a swipe by fingers 0 and 1 in one direction and is polled once per frame through
 * IsHappened. Each frame it forwards every current touch with fingerId 0 or 1 to that finger's
 * ControlledTouch, then advances its own state. NoTracing starts Tracing and a timer as soon as
 * either finger is touched. Tracing returns true only when all touches are gone and both fingers
 * ended in HappenedEnded, and running past GestureMaxTime switches to TracingFailed, which waits
 * for all fingers to lift. Returning to NoTracing resets both fingers.
 */
using System;
using UnityEngine;

namespace PrideRen.LoggingModule.DorraNex
{
    public class TwoFingerGesture
    {
        public StrictedGestureState SelfState
        {
            get { return _selfState; }
            private set
            {
                if (_selfState == value)
                {
                    return;
                }

                _selfState = value;
                if (_isVerbose)
                {
                    Logs.AddFormat("{0:ss.ff} SelfState={1}", DateTime.Now, _selfState);
                }
            }
        }

        public bool IsWrong { get; private set; }

        public bool IsTouchedControlledTouches
        {
            get { return _controlledTouch0.IsTouched || _controlledTouch1.IsTouched; }
        }

        public bool IsTouchesHappenedEnded
        {
            get
            {
                return _controlledTouch0.LastState == ControlledTouchState.HappenedEnded &&
                       _controlledTouch1.LastState == ControlledTouchState.HappenedEnded;
            }
        }

        /// <summary>
        /// Stored squared so ControlledTouch can compare it with SqrMagnitude directly; 30 × 30 =
        /// 900.
        /// </summary>
        public static float GestureSquaredMaxFlatteringThreshold { get; private set; }

        private ControlledTouch _controlledTouch0;
        private ControlledTouch _controlledTouch1;
        private Touch _touch;
        private DateTime _gestureStartTime;
        private StrictedGestureState _selfState;

        public TwoFingerGesture(MovementDirection movementDirection)
        {
            _controlledTouch0 = new ControlledTouch(0, movementDirection);
            _controlledTouch1 = new ControlledTouch(1, movementDirection);
            StaticInit();
            SelfState = StrictedGestureState.NoTracing;
        }

        /// <summary>
        /// GestureMinDistancePercent is a percentage of screen height, and the transverse tolerance
        /// is a percentage of that minimum distance.
        /// </summary>
        public const float GestureMaxTime = 2; //seconds
        public const float GestureMinDistancePercent = 35;
        public const float GestureTransverseToleranceToMinDistancePercent = 60;
        private const int GestureMaxFlatteringThreshold = 30;
        private static bool _isVerbose = false;

        private const int ControlledTouchesLength = 2;

        /// <summary>
        /// Основной обработчик жеста. Анализирует одновременное перемещение 2 пальцев в заданном направлении.
        /// В случае если за расчетное время соответствующий жест произошел - возвращается true, иначе false.
        /// </summary>
        public bool IsHappened()
        {
            //В случае отсутствия каких либо обработанных позиций касания выходим.
            var touchCount = Input.touchCount;
            var isTouched = touchCount > 0;

            //Получаем обновленные состояния удерживаемых (или только закончивших жест преходом в одно из HappenedEnded или FailedEnded) позиций касания.
            if (isTouched)
            {
                for (var i = 0; i < touchCount; i++)
                {
                    _touch = Input.GetTouch(i);
                    //Только ControlledTouch знает какое состояние требуется обработать.
                    if (_touch.fingerId < ControlledTouchesLength)
                    {
                        // Touches with fingerId 2 or above are ignored, so a third finger neither
                        // helps nor breaks the gesture.
                        ControlledTouchByIndex(_touch.fingerId).Update(_touch);
                    }
                }
            }
            else
            {
                // With no touches and nothing being traced, the frame does no further work.
                if (SelfState == StrictedGestureState.NoTracing)
                {
                    return false;
                }
            }
            //Для каждого состояния - логика поведения.
            switch (SelfState)
            {
                case StrictedGestureState.NoTracing:
                    // Touching either finger starts the timer; the second finger is not required
                    // yet.
                    if (IsTouchedControlledTouches)
                    {
                        StartTracing();
                    }
                    return false;
                case StrictedGestureState.TracingFailed:
                    if (!isTouched)
                    {
                        StopTracing();
                    }
                    return false;
                case StrictedGestureState.Tracing:
                    if (!isTouched)
                    {
                        // Read before StopTracing, because Reset puts both fingers back in
                        // DontTouched.
                        var isHappened = IsTouchesHappenedEnded;
                        StopTracing();
                        return isHappened;
                    }
                    //Если произошло превышение требуемого времени - требуется отменить касания (как обработанные, так и исполняющие жест).
                    if ((DateTime.Now - _gestureStartTime).TotalSeconds > GestureMaxTime)
                    {
                        // The fingers are not reset here; TracingFailed ignores them until every
                        // touch is lifted.
                        SelfState = StrictedGestureState.TracingFailed;
                        return false;
                    }
                    return false;
                default:
                    Logs.AddFormat("Unhandled state {0}", SelfState);
                    return false;
            }
        }

        private ControlledTouch ControlledTouchByIndex(int fingerId)
        {
            // Only indices 0 and 1 map to a tracked finger; any higher index throws.
            if (fingerId >= ControlledTouchesLength)
            {
                throw new Exception(string.Format("ControlledTouchByIndex({0}) out of range!", fingerId));
            }
            return fingerId == 0 ? _controlledTouch0 : _controlledTouch1;
        }

        private static void StaticInit()
        {
            GestureSquaredMaxFlatteringThreshold =
                GestureMaxFlatteringThreshold * GestureMaxFlatteringThreshold;
        }

        private void StartTracing()
        {
            // In the editor, the static threshold is recomputed at each trace start.
            if (Application.isEditor)
            {
                StaticInit();
            }
            _gestureStartTime = DateTime.Now;
            SelfState = StrictedGestureState.Tracing;
        }

        private void StopTracing()
        {
            SelfState = StrictedGestureState.NoTracing;
            _controlledTouch0.Reset();
            _controlledTouch1.Reset();
        }
    }
}
