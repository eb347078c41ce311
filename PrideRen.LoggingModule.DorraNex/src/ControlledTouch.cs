/*
 * Tracks one finger's swipe in a single required direction as a state machine that is fed one
 * Touch per frame through Update. The first update after DontTouched records the start position
 * and takes the distance and tolerance thresholds from the current screen height. Later updates
 * move to Happened once the signed distance along the axis passes the minimum, or to Failed when
 * the finger moves against the direction or drifts too far across the axis. Ended phases then
 * settle into HappenedEnded or FailedEnded, and Reset returns to DontTouched. The flattering
 * threshold used by IsDeviated is a static value that the TwoFingerGesture constructor sets.
 */
using System;
using UnityEngine;

namespace PrideRen.LoggingModule.DorraNex
{
    public class ControlledTouch
    {
        public int FingerId { get; private set; }
        public MovementDirection Direction { get; private set; }
        public ControlledTouchState LastState
        {
            get { return _lastState; }
            private set
            {
                // Assigning the current value returns early, so the verbose log records only real
                // transitions.
                if (_lastState == value)
                {
                    return;
                }

                _lastState = value;
                if (IsVerbose)
                {
                    Logs.AddFormat("{0:ss.ff} {1}", DateTime.Now, ToString());
                }
            }
        }

        /// <summary>
        /// Последний ход относящийся к данной точке касания (или направлению).
        /// </summary>
        public Touch LastTouch { get; private set; }

        /// <summary>
        /// Касание отсутствует или завершилось состоянием HappenedEnded.
        /// </summary>
        public bool IsEnded
        {
            get { return LastState == ControlledTouchState.DontTouched || LastState == ControlledTouchState.HappenedEnded; }
        }

        /// <summary>
        /// Касание было зафиксировано и не завершилось.
        /// </summary>
        public bool IsTouched
        {
            // Relies on the enum order: Touched and every state declared after it count as touched.
            get { return (int)LastState >= (int)ControlledTouchState.Touched; }
        }

        /// <summary>
        /// Дистанция последнего зафиксированного перемещения.
        /// </summary>
        public float Distance
        {
            get
            {
                // Measured from the start position along the required axis only. Left and Down are
                // negated, so the result is positive when the finger moves the required way. For
                // example, with Left, a start x of 500 and a current x of 100, the raw value is
                // -400 and the distance is 400.
                _distance = _isDirectionHorizontal ? LastTouch.position.x - _movementStartPosition.x : LastTouch.position.y - _movementStartPosition.y;
                if (_isDirectionInverted)
                {
                    _distance = -_distance;
                }
                return _distance;
            }
        }

        /// <summary>
        /// Set when the touch starts and kept until the next start; every distance and transverse
        /// deviation is measured from it.
        /// </summary>
        private Vector2 _movementStartPosition;
        private bool _isDirectionHorizontal;
        private bool _isDirectionInverted;
        private Vector2 _directionVector;
        private float _dot;
        private float _distance;
        /// <summary>
        /// Largest transverse deviation seen since the start; it is used only in the ToString
        /// report.
        /// </summary>
        private float _maxDeviation;
        private ControlledTouchState _lastState;

        private float _onePercentOfScreenHeight;
        private float _gestureMinDistance;
        private float _gestureTransverseTolerance;

        public static bool IsVerbose = false;

        #region Init

        /// <summary>
        /// Left and Down set the inverted flag and Left and Right set the horizontal flag, so
        /// Distance can use one formula for all four directions.
        /// </summary>
        public ControlledTouch(int fingerId, MovementDirection direction)
        {
            FingerId = fingerId;
            Direction = direction;
            _isDirectionHorizontal = _isDirectionInverted = false;

            LastState = ControlledTouchState.DontTouched;

            switch (direction)
            {
                case MovementDirection.Left:
                    _directionVector = Vector2.left;
                    _isDirectionHorizontal = true;
                    _isDirectionInverted = true;
                    break;
                case MovementDirection.Right:
                    _directionVector = Vector2.right;
                    _isDirectionHorizontal = true;
                    break;
                case MovementDirection.Up:
                    _directionVector = Vector2.up;
                    break;
                case MovementDirection.Down:
                    _directionVector = Vector2.down;
                    _isDirectionInverted = true;
                    break;
            }
        }

        #endregion Init

        /// <summary>
        /// Only the state is cleared; the next Update treats whatever touch arrives as a new start
        /// and recomputes the thresholds.
        /// </summary>
        public void Reset()
        {
            LastState = ControlledTouchState.DontTouched;
        }

        /// <summary>
        /// Stores the touch for Distance and ToString, then advances the state by one step and
        /// returns it.
        /// </summary>
        public ControlledTouchState Update(Touch touch)
        {
            LastTouch = touch;
            switch (LastState)
            {
                case ControlledTouchState.DontTouched:
                    // Any phase is accepted as a start; a phase other than Began is only logged.
                    if (IsVerbose && touch.phase != TouchPhase.Began)
                    {
                      Logs.AddFormat("Unexpected Touch id={0} start phase: {1}", touch.fingerId, touch.phase);
                    }
                    _movementStartPosition = touch.position;
                    _maxDeviation = 0;

                    // Thresholds are recomputed at every start from the current Screen.height.
                    // With a height of 1080, one percent is 10.8, the minimum distance is 35 ×
                    // 10.8 = 378 and the transverse tolerance is 60% of that, 226.8.
                    _onePercentOfScreenHeight = Screen.height / 100f;
                    _gestureMinDistance = TwoFingerGesture.GestureMinDistancePercent * _onePercentOfScreenHeight;
                    _gestureTransverseTolerance = TwoFingerGesture.GestureTransverseToleranceToMinDistancePercent * _gestureMinDistance / 100f;

                    LastState = ControlledTouchState.Touched;
                    break;
                case ControlledTouchState.Touched:
                    // Ended is checked first, so a finger lifted before the swipe completes always
                    // fails, even if its last position would have passed.
                    if (touch.phase == TouchPhase.Ended)
                    {
                        //Мимолетное прикасание.
                        LastState = ControlledTouchState.FailedEnded;
                    }
                    else if (IsDeviated(touch.position, touch.deltaPosition))
                    {
                        LastState = ControlledTouchState.Failed;
                    }
                    else if (IsMovementDone())
                    {
                        LastState = ControlledTouchState.Happened;
                    }
                    break;
                case ControlledTouchState.Happened: //Проверяем предаваемые параметры "перемещения" точки прикасания.
                    // After success the finger is still checked for deviation, so a swipe that
                    // goes too far sideways or backwards after passing the distance is downgraded
                    // to Failed.
                    if (touch.phase == TouchPhase.Ended)
                    {
                        LastState = ControlledTouchState.HappenedEnded;
                    }
                    else if (IsDeviated(touch.position, touch.deltaPosition))
                    {
                        LastState = ControlledTouchState.Failed;
                    }
                    break;
                case ControlledTouchState.Failed:
                    if (touch.phase == TouchPhase.Ended)
                    {
                        LastState = ControlledTouchState.FailedEnded;
                    }
                    break;
                case ControlledTouchState.HappenedEnded:
                    // A second Ended report returns to DontTouched; any other phase keeps
                    // HappenedEnded.
                    LastState = touch.phase == TouchPhase.Ended ? ControlledTouchState.DontTouched : ControlledTouchState.HappenedEnded;
                    break;
                case ControlledTouchState.FailedEnded:
                    // A further non-Ended touch for this finger id after a failure is treated as a
                    // continuing failure.
                    if (touch.phase != TouchPhase.Ended)
                    {
                        LastState = ControlledTouchState.Failed;
                    }
                    break;
                default:
                    // Reached only for a state value not listed above.
                    throw new Exception("Update() unhandled LastState=" + LastState);
            }
            return LastState;
        }

        public override string ToString()
        {
            var distance = Distance;
            // The report is omitted in DontTouched. It shows the distance against the minimum and
            // as a percentage; for example, 189 of 378 prints 50%.
            var report = LastState == ControlledTouchState.DontTouched ? string.Empty : string.Format("\n{0:f0}/{1:f0} ({2:f0}%)] maxDeviation={3:f0}",
                distance, _gestureMinDistance, distance / _gestureMinDistance * 100f, _maxDeviation);
            return string.Format("[Ctouch({0}): {1}, {2}{3}", FingerId, Direction, LastState, report);
        }

        /// <summary>
        /// True only when the distance strictly exceeds the minimum; moving backwards gives a
        /// negative distance and never completes.
        /// </summary>
        private bool IsMovementDone()
        {
            return Distance > _gestureMinDistance;
        }

        /// <summary>
        /// Жест неверен как минимум в один из моментов (или произошло сильное отклонение, или движение пошло не по той оси)
        /// </summary>
        /// <param name="position"></param>
        /// <param name="deltaPosition"></param>
        /// <returns></returns>
        private bool IsDeviated(Vector2 position, Vector2 deltaPosition)
        {
            // The direction test runs only for per-frame moves longer than the threshold (30 px,
            // so a squared length over 900), so small jitter is not judged by direction.
            if (deltaPosition.SqrMagnitude() > TwoFingerGesture.GestureSquaredMaxFlatteringThreshold)
            {
                // Заметное перемещение против требуемого направления (скалярное произведение меньше нуля) - жест неверен.
                _dot = Vector2.Dot(deltaPosition.normalized, _directionVector);
                if (_dot < 0)
                {
                    if (IsVerbose)
                    {
                        Logs.AddFormat("{0}.IsDeviated+ by dot={1:f3}", ToString(), _dot);
                    }
                    return true;
                }
            }

            //Проверяем перемещения точки касания вдоль нетребуемой оси.
            var deviation = Mathf.Abs(_isDirectionHorizontal ? _movementStartPosition.y - position.y : _movementStartPosition.x - position.x);
            if (_maxDeviation < deviation)
            {
                _maxDeviation = deviation;
            }

            if (deviation > _gestureTransverseTolerance)
            {
                if (IsVerbose)
                {
                    Logs.AddFormat("{0}.IsDeviated+ by deviation={1:f2} > TT={2:f2}", ToString(), deviation, _gestureTransverseTolerance);
                }
                return true;
            }

            //перемещение в правильном направлении и в пределах допуска.
            return false;
        }
    }
}
