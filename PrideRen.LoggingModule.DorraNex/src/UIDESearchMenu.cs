/*
 * Search inputs that UIDELogger.SyncSearchSettings reads to build the regex for UIDESearch.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PrideRen.LoggingModule.DorraNex
{
    public class UIDESearchMenu : MonoBehaviour
    {
        public InputField inputField;
        public Toggle caseSensitivity;
        public Toggle wholeWord;
        public Toggle regularExpression;
    }
}
