/*
 * A toggle row for one level; UIDELogger copies its state to and from the filter levels indexed by
 * assignedLevel.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PrideRen.LoggingModule.DorraNex
{
    public class UIDELoggerLevel : MonoBehaviour
    {
        public Text text;
        public Image background;
        public GameObject level;
        public Toggle toggle;

        [HideInInspector] public LoggerLevel.Level assignedLevel;
    }
}
