/*
 * Keeps a static table of titled debug messages, each with optional change and update timestamps,
 * and shows them joined into one UI text label. Static Add and Remove edit the table from
 * anywhere. When an instance exists, they call RefreshDebugText, which rewrites the label only
 * while IsShowDebugInfo is on. Awake registers the instance and finds the label at "bg/lbl".
 * Because the table is static, entries added before Awake still appear on the next refresh, and
 * OnDestroy clears them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Text;

using PrideRen.DebugTools;

namespace PrideRen.DebugToolsUnity
{
	public class LiveLog : MonoBehaviour, IDisposable
	{
		[Flags]
		public enum UpdateMode
		{
			/// <summary>
			/// Simple is zero, so ContainsFlag(Simple) is true for any mode.
			/// </summary>
			Simple = 0,
			ShowLastChangeTime = 1,
			ShowLastUpdateTime = 2,
		};
		//-----------  static  --------------
		public static LiveLog Instance { get; private set; }

		/// <summary>
		/// An unchanged value returns early. Turning it on shows and refreshes the panel only if
		/// entries exist, and turning it off hides it.
		/// </summary>
		public static bool IsShowDebugInfo { get { return _isShowDebugInfo; } set
			{ if(value == _isShowDebugInfo) return; _isShowDebugInfo = value;  if (Instance == null) return;
			  if(_isShowDebugInfo) { if(_dctDebugInfo.Count > 0) { Instance.IsVisible = true; Instance.RefreshDebugText();}} else Instance.IsVisible = false;} }

		//-----------  fields  --------------
		Text _lblText;
		CanvasGroup _canvasGroup;
		static bool _isShowDebugInfo;
		/// <summary>
		/// Set in Awake when the label or CanvasGroup is missing; it then blocks every alpha change
		/// and text write.
		/// </summary>
		bool _isWrong = false;
		Type _selfType = typeof(LiveLog);

	
		//-----------  methods  --------------
		void Awake()
		{
			Instance = this;
			_canvasGroup = GetComponent<CanvasGroup>();
			_lblText = transform.GetComponentInsideByPath<Text>("bg/lbl");

			if(_lblText.IsNull("_lblText", _selfType) || _canvasGroup.IsNull("_canvasGroup", _selfType))
			{
				_isWrong = true;
				return;
			}

			IsVisible = false;
		}

		void OnDestroy()
		{
			Instance = null;
			Dispose ();
		}


		static Dictionary<string, DebugTextData> _dctDebugInfo = new Dictionary<string, DebugTextData>();

		static StringBuilder _sbDebug = new StringBuilder();
		public static string GetAllRecordsText()
		{
			// One shared builder is reused, so it is emptied before each build.
			_sbDebug.Length = 0;

			foreach (KeyValuePair<string, DebugTextData> dbgTextData in _dctDebugInfo)
			{
				// The newline goes before every record except the first.
				if(_sbDebug.Length > 0) _sbDebug.AppendLine();

				// With both flags, change time 3.0, update time 7.5, key "hp" and message "100",
				// the line reads "*3.0 upd7.5 hp 100".
				if(dbgTextData.Value.UpdateMode.ContainsFlag(UpdateMode.ShowLastChangeTime))
					_sbDebug.AppendFormat("*{0:f1} ", dbgTextData.Value.LastChangeTime);
				
				if(dbgTextData.Value.UpdateMode.ContainsFlag(UpdateMode.ShowLastUpdateTime))
					_sbDebug.AppendFormat("upd{0:f1} ", dbgTextData.Value.LastUpdateTime);

				_sbDebug.AppendFormat("{0} {1}", dbgTextData.Key, dbgTextData.Value.Message);
			}

			return _sbDebug.ToString();
		}

	
		class DebugTextData
		{
			public DebugTextData(string text, UpdateMode updateMode) { Update(text, updateMode); }

			public string Message { get; private set; }
			public float LastChangeTime { get; private set; }
			public float LastUpdateTime { get; private set; }
			public UpdateMode UpdateMode { get; private set; }

			/// <summary>
			/// When the text is the same, the stored message, mode and change time are kept, and
			/// the update time moves only if the stored mode has ShowLastUpdateTime.
			/// </summary>
			public void Update(string message, UpdateMode updateMode, bool isTheSameText = false)
			{
				if(!isTheSameText)
				{
					Message = message;
					this.UpdateMode = updateMode;
					if(UpdateMode.ContainsFlag(UpdateMode.ShowLastChangeTime)) LastChangeTime = Time.time;
				}

				if(UpdateMode.ContainsFlag(UpdateMode.ShowLastUpdateTime)) LastUpdateTime = Time.time;
			}
		}

		/// <summary>
		/// Visibility is the CanvasGroup alpha: below 0.1 counts as hidden, and the setter writes 1
		/// or 0.
		/// </summary>
		private bool IsVisible { get { return !(_isWrong || (_canvasGroup.alpha < 0.1f)); }
			set { if(_isWrong) return; _canvasGroup.alpha = value ? 1f : 0f; } }
			
		public static void Add(string title, string message, bool showLastUpdateAndChangeTime_OrChangeTimeOnly)
		{
			// True asks for both timestamps, and false asks for the change time only.
			Add(title, message,  showLastUpdateAndChangeTime_OrChangeTimeOnly ? 
				(LiveLog.UpdateMode.ShowLastUpdateTime | LiveLog.UpdateMode.ShowLastChangeTime) :(LiveLog.UpdateMode.ShowLastChangeTime));
		}

		public static void Add(string title, string message, UpdateMode updateMode = UpdateMode.Simple)
		{
			bool isTheSameText = false;

			if(_dctDebugInfo.ContainsKey(title))
			{
				if(_dctDebugInfo[title].Message == message)
				{
					isTheSameText = true;
					// A repeated message without ShowLastUpdateTime returns before any refresh.
					if(!updateMode.ContainsFlag(UpdateMode.ShowLastUpdateTime)) return;
				}

				_dctDebugInfo[title].Update(message, updateMode, isTheSameText);
			}
			else _dctDebugInfo.Add(title, new DebugTextData(message, updateMode));

			if(Instance!= null) Instance.RefreshDebugText();
		}

		public static void Remove(string title)
		{
			if(!_dctDebugInfo.ContainsKey(title)) return;
			_dctDebugInfo.Remove(title);

			if(Instance!= null) Instance.RefreshDebugText();
		}

		public void Dispose ()
		{
			_sbDebug.Length = 0;
			_dctDebugInfo = new Dictionary<string, DebugTextData>();
		}

		void RefreshDebugText() {
			// This shows the panel again if it was hidden while display is on.
			if(!IsVisible && IsShowDebugInfo) IsVisible = true;
			if(IsShowDebugInfo && !_isWrong) _lblText.text = GetAllRecordsText();
		}
	}
}
