/*
 * References for one log row, which UIDELogger fills with text and colour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PrideRen.LoggingModule.DorraNex
{
    public class UIDELoggerEntry : MonoBehaviour
    {
        public Text title;
        public Image background;

        public RectTransform rectTransform;
    }
}
