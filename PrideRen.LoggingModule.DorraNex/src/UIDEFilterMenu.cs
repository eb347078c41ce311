/*
 * Holds references to the log filter controls: the level panel, the search field and the match
 * option toggles.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PrideRen.LoggingModule.DorraNex
{
    public class UIDEFilterMenu : MonoBehaviour
    {
        public UIDELevelsPanel   levelPanel;
        public InputField        inputField;
        public Toggle            caseSensitivity;
        public Toggle            wholeWord;
        public Toggle            regularExpression;
    }
}
