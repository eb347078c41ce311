// Stand-in for the Unity engine, not Unity's code: the UI components, pointer events and
// UnityEvent that 007 and 008 use. Nothing is drawn; each component keeps its state, and the
// pointer handlers are called by the host as the engine's event system would.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
	public delegate void UnityAction<T0>(T0 arg0);

	[Serializable]
	public abstract class UnityEventBase
	{
	}

	/// <summary>
	/// Listeners added in code are not copied by Instantiate, as in Unity.
	/// </summary>
	[Serializable]
	public class UnityEvent<T0> : UnityEventBase
	{
		[NonSerialized] List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call) {
			listeners.Add(call);
		}

		public void Invoke(T0 arg0) {
			foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0);
		}
	}
}

namespace UnityEngine.EventSystems
{
	public abstract class UIBehaviour : MonoBehaviour
	{
		protected virtual void Awake() {
		}

		protected virtual void Start() {
		}

		/// <summary>
		/// Sent when the object's RectTransform changes size.
		/// </summary>
		protected virtual void OnRectTransformDimensionsChange() {
		}
	}

	public interface IEventSystemHandler
	{
	}

	public interface IPointerClickHandler : IEventSystemHandler
	{
		void OnPointerClick(PointerEventData eventData);
	}

	public interface IPointerDownHandler : IEventSystemHandler
	{
		void OnPointerDown(PointerEventData eventData);
	}

	public interface IPointerUpHandler : IEventSystemHandler
	{
		void OnPointerUp(PointerEventData eventData);
	}

	public class BaseEventData
	{
	}

	/// <summary>
	/// A pointer press, filled in by the host.
	/// </summary>
	public class PointerEventData : BaseEventData
	{
		public enum InputButton
		{
			Left = 0,
			Right = 1,
			Middle = 2
		}

		public InputButton button { get; set; }
		public Vector2 position { get; set; }
		public Camera pressEventCamera { get; set; }
	}
}

namespace UnityEngine.UI
{
	public abstract class Graphic : UIBehaviour
	{
		public Color color { get; set; } = Color.white;
	}

	public abstract class MaskableGraphic : Graphic
	{
	}

	public class Text : MaskableGraphic
	{
		public string text { get; set; }
	}

	public class Image : MaskableGraphic
	{
	}

	public class Selectable : UIBehaviour
	{
	}

	public class Toggle : Selectable
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool>
		{
		}

		bool on;
		public ToggleEvent onValueChanged = new ToggleEvent();

		/// <summary>
		/// Setting a new value calls the onValueChanged listeners at once.
		/// </summary>
		public bool isOn {
			get { return on; }
			set {
				if (on == value) return;
				on = value;
				onValueChanged.Invoke(value);
			}
		}
	}

	public class InputField : Selectable
	{
		public string text { get; set; }
	}

	public class Dropdown : Selectable
	{
		[Serializable]
		public class OptionData
		{
			public string text;
		}

		public List<OptionData> options = new List<OptionData>();

		public void ClearOptions() {
			options.Clear();
		}

		public void AddOptions(List<string> options) {
			foreach (string option in options) this.options.Add(new OptionData { text = option });
		}
	}

	/// <summary>
	/// Scrolls content inside the viewport (this object's rect unless one is set): 1 = top, where
	/// content.anchoredPosition.y is 0; 0 = bottom, content height minus viewport height.
	/// </summary>
	public class ScrollRect : UIBehaviour
	{
		public RectTransform content;
		public RectTransform viewport;

		public float verticalNormalizedPosition {
			get {
				float range = ScrollRange();
				return range <= 0 ? 0 : 1 - content.anchoredPosition.y / range;
			}
			set {
				Vector2 position = content.anchoredPosition;
				position.y = (1 - value) * ScrollRange();
				content.anchoredPosition = position;
			}
		}

		float ScrollRange() {
			RectTransform view = viewport != null ? viewport : (RectTransform)transform;
			return Math.Max(0, content.rect.height - view.rect.height);
		}
	}
}
