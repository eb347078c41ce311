/*
 * A persistent scene object drives the event system each frame. Update advances the thread
 * dispatcher by the frame time, publishes the main update event and publishes a resize event when
 * the screen size changes. Start requires SetInitThread to have recorded the current thread, which
 * EventSystem.Init does right after AddComponent.
 */
using UnityEngine;
using PrideRen.Threading;
using System.Threading;
using PrideRen.EventModel;
using PrideRen;
using PrideRen.BasicEvents;
using EventModelUtils = PrideRen.EventModelUtils;

public class EventsSystemHost : MonoBehaviour {
	private float screenWidth;
	private float screenHeight;
	private MainUpdate mainUpdateEvent;

	private System.Type initiatorType;
	/// <summary>
	/// Managed thread ids are positive, so -100 makes Start throw unless SetInitThread ran first.
	/// </summary>
	private int initThreadId = -100;

	public EventsSystemHost() {
	}

	protected virtual string ServerUrl {
		get {
			return string.Empty;
		}
	}

	public virtual void Awake() {
		mainUpdateEvent = GlobalEvents.GetEvent<MainUpdate>();
		DontDestroyOnLoad(gameObject);
	}

	public virtual void Start() {
		if (Thread.CurrentThread.ManagedThreadId != initThreadId) {
			throw new System.Exception(string.Format("<{0}>.Init() called in wrong thread! (id={1}). It must be called from Main thread", initiatorType, initThreadId));
		}
	}

	public void Update() {
		BaseThreadDispatcher.Current.Update(Time.deltaTime);

		if (mainUpdateEvent != null) {
			mainUpdateEvent.Publish();
		}

		// Both fields start at 0, so the first Update always publishes a resize event.
		if (screenWidth != Screen.width || screenHeight != Screen.height) {
			screenWidth = Screen.width;
			screenHeight = Screen.height;
			EventModelUtils.OneSceneOnlyEvent<ScreenResizeEvent>.GlobalPublish();
		}

	}

	public virtual void OnApplicationQuit() {
		EventModelUtils.OneSceneOnlyEvent<UnityApplictionEvent, UnityApplictionEventArgs>.GlobalPublish(new UnityApplictionEventArgs(UnityApplictionEventType.ApplicationQuit));
	}
	
	public void SetInitThread(int initThreadId, System.Type initiatorType) {
		this.initThreadId = initThreadId;
		this.initiatorType = initiatorType;
	}

	public void OnActivityStop() {
	}
	
}
