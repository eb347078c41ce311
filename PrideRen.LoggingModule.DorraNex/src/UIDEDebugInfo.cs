/*
 * Passes pointer clicks on this UI element to any handlers of onClickUIDebugInfo and holds its
 * text and scroll view references; pointer down and up are accepted but do nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace PrideRen.LoggingModule.DorraNex
{
    public class UIDEDebugInfo : UIBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
    {
        public event System.Action<PointerEventData> onClickUIDebugInfo;
        
        public Text debugInfo;
        public RectTransform scrollView;
        
        public void OnPointerClick(PointerEventData eventData) {
            // With no subscribers, the click is dropped.
            if (onClickUIDebugInfo != null)
                onClickUIDebugInfo(eventData);
        }

        public void OnPointerDown(PointerEventData eventData) {
        }

        public void OnPointerUp(PointerEventData eventData) {
        }
    }
}
