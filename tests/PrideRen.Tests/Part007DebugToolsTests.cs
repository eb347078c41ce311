/*
 * Covers the LiveLog overlay and the Unity helper extensions in a scene run frame by frame.
 * InScene runs each test on TestHost's main thread and, whatever the outcome, quits the PlayerLoop
 * and switches LiveLog.IsShowDebugInfo off, since both are static and would otherwise carry into
 * the next test. The LiveLog tests instantiate the "LiveLog" prefab from Resources and read the
 * Text at bg/lbl, while PlayerLoop.RunFrame advances the time that records are stamped with.
 */
using System;
using PrideRen.DebugToolsUnity;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace PrideRen.Tests
{
	/// <summary>
	/// 007: the LiveLog overlay from its shipped prefab, and the Unity helper extensions, on the
	/// UnityEngine stand-in's scene and frames.
	/// </summary>
	public class Part007DebugToolsTests
	{
		/// <summary>
		/// Joined with Environment.NewLine, the separator the label and GetAllRecordsText are
		/// expected to use.
		/// </summary>
		static string Lines(params string[] lines) {
			return string.Join(Environment.NewLine, lines);
		}

		static void InScene(Action test) {
			TestHost.OnMain(() => {
				try {
					test();
				} finally {
					PlayerLoop.Quit();
					LiveLog.IsShowDebugInfo = false;
				}
			});
		}

		[Fact]
		public void LiveLogShowsRecordsWithTheirTimesByUpdateMode() {
			InScene(() => {
				LiveLog.IsShowDebugInfo = true;
				GameObject liveLog = Object.Instantiate(Resources.Load("LiveLog") as GameObject);
				Text label = liveLog.transform.Find("bg/lbl").GetComponent<Text>();
				// Time is 0.5 after this frame and 1.5 after the next one of 1 second; these are
				// the stamps the expected texts use.
				PlayerLoop.RunFrame(0.5f);
				LiveLog.Add("a", "one");
				LiveLog.Add("b", "two", LiveLog.UpdateMode.ShowLastChangeTime);
				LiveLog.Add("c", "three", true);
				// string.Format uses the current culture, so half reads "0.5" or "0,5", matching
				// how the overlay prints times.
				string half = string.Format("{0:f1}", 0.5f), later = string.Format("{0:f1}", 1.5f);
				// The default mode shows no time, ShowLastChangeTime prefixes the change time with
				// "*", and the true flag shows both the change time and an "upd" update time.
				Assert.Equal(Lines("a one", "*" + half + " b two", "*" + half + " upd" + half + " c three"), label.text);

				PlayerLoop.RunFrame(1f);
				// The same text again only refreshes the update time, where one is kept.
				LiveLog.Add("b", "two", LiveLog.UpdateMode.ShowLastChangeTime);
				LiveLog.Add("c", "three", true);
				LiveLog.Add("a", "uno", LiveLog.UpdateMode.ShowLastUpdateTime);
				// b keeps only its change time 0.5; c keeps change time 0.5 while its update time
				// moves to 1.5; a, with new text, shows only upd1.5. Lines keep the order in which
				// the keys were first added.
				string shown = Lines("upd" + later + " a uno", "*" + half + " b two", "*" + half + " upd" + later + " c three");
				Assert.Equal(shown, label.text);
				Assert.Equal(shown, LiveLog.GetAllRecordsText());
			});
		}

		[Fact]
		public void LiveLogRemovesRecordsAndShowsOnlyWhenSwitchedOn() {
			InScene(() => {
				// Records made before the overlay exists are kept for it.
				LiveLog.Add("early", "kept");
				GameObject liveLog = Object.Instantiate(Resources.Load("LiveLog") as GameObject);
				CanvasGroup canvasGroup = liveLog.GetComponent<CanvasGroup>();
				Text label = liveLog.transform.Find("bg/lbl").GetComponent<Text>();
				Assert.Equal(0f, canvasGroup.alpha);

				LiveLog.Add("a", "x");
				Assert.Equal(0f, canvasGroup.alpha);
				// While hidden, the label is left empty even though a record was added.
				Assert.Equal("", label.text);

				LiveLog.IsShowDebugInfo = true;
				Assert.Equal(1f, canvasGroup.alpha);
				// Switching on shows the overlay and writes every kept record, the early one
				// first.
				Assert.Equal(Lines("early kept", "a x"), label.text);

				LiveLog.Remove("early");
				// Removing a key that was never added must not throw or change the text.
				LiveLog.Remove("missing");
				Assert.Equal("a x", label.text);

				LiveLog.IsShowDebugInfo = false;
				Assert.Equal(0f, canvasGroup.alpha);

				// Destroying the overlay drops every record.
				Object.Destroy(liveLog);
				Assert.Null(LiveLog.Instance);
				Assert.Equal("", LiveLog.GetAllRecordsText());
			});
		}

		[Fact]
		public void LiveLogWithoutItsLabelKeepsRecordsWithoutShowingThem() {
			InScene(() => {
				// Built by hand with no bg/lbl child, so the overlay has no label; Add must still
				// store the record.
				GameObject liveLog = new GameObject("LiveLog");
				liveLog.AddComponent<CanvasGroup>();
				liveLog.AddComponent<LiveLog>();
				LiveLog.IsShowDebugInfo = true;
				LiveLog.Add("a", "x");
				Assert.Equal("a x", LiveLog.GetAllRecordsText());
			});
		}

		[Fact]
		public void TransformPathsAndSceneSearch() {
			InScene(() => {
				GameObject root = new GameObject("Root");
				GameObject panel = new GameObject("Panel");
				panel.transform.parent = root.transform;
				GameObject lbl = new GameObject("lbl");
				lbl.transform.parent = panel.transform;
				Text text = lbl.AddComponent<Text>();
				CanvasGroup group = root.AddComponent<CanvasGroup>();

				Assert.Equal("Root/Panel/lbl", lbl.transform.GetFullName());
				// GetFullName joins names from the root down with "/" and returns "(null)" for a
				// null transform.
				Assert.Equal("(null)", ((Transform)null).GetFullName());

				Assert.Same(text, root.transform.GetComponentInsideByPath<Text>("Panel/lbl"));
				// An empty path returns the component on the transform itself.
				Assert.Same(group, root.transform.GetComponentInsideByPath<CanvasGroup>(""));
				Assert.Null(root.transform.GetComponentInsideByPath<Text>("Panel/none"));
				// The path resolves to lbl, but lbl has no CanvasGroup, so the result is null.
				Assert.Null(root.transform.GetComponentInsideByPath<CanvasGroup>("Panel/lbl"));
				Assert.Null(((Transform)null).GetComponentInsideByPath<Text>("Panel/lbl"));

				Assert.Same(text, "Root/Panel/lbl".FindComponentOnSceneByPath<Text>());
				// Scene paths must name every level from the root, so skipping Panel finds
				// nothing.
				Assert.Null("Root/lbl".FindComponentOnSceneByPath<Text>());
				panel.SetActive(false);
				// Once Panel is inactive, the Text under it is no longer found by the scene
				// search.
				Assert.Null("Root/Panel/lbl".FindComponentOnSceneByPath<Text>());
			});
		}

		[Fact]
		public void ColoursToHexAndBack() {
			// ToHex writes RRGGBBAA in upper-case hex: Color(1, 0, 0) has alpha 1, giving
			// FF0000FF, and Color32(10, 20, 30, 128) gives 0A141E80.
			Assert.Equal("FF0000FF", new Color(1, 0, 0).ToHex());
			Assert.Equal("0A141E80", new Color32(10, 20, 30, 128).ToHex());
			Assert.Equal("00FF0080", ((Color)new Color32(0, 255, 0, 128)).ToHex());

			// ToColor accepts a "#" or "0x" prefix. Six digits give alpha FF and eight carry their
			// own alpha, while five digits or non-hex digits throw.
			Assert.Equal("102030FF", "#102030".ToColor().ToHex());
			Assert.Equal("102030C0", "0x102030C0".ToColor().ToHex());
			Assert.Throws<ArgumentOutOfRangeException>(() => "#12345".ToColor());
			Assert.Throws<FormatException>(() => "#GG0000".ToColor());
		}

		[Fact]
		public void GameObjectHelpers() {
			InScene(() => {
				GameObject root = new GameObject("Root");
				GameObject child = new GameObject("Child");
				child.transform.parent = root.transform;
				GameObject grandChild = new GameObject("GrandChild");
				grandChild.transform.parent = child.transform;

				CanvasGroup added = root.GetOrAddComponent<CanvasGroup>();
				Assert.Same(added, root.GetOrAddComponent<CanvasGroup>());
				Assert.Single(added.GetComponents<CanvasGroup>());

				child.SafeSetActive(false);
				Assert.False(child.activeSelf);
				// SafeSetActive on a component deactivates its GameObject, and null receivers are
				// ignored without throwing.
				added.SafeSetActive(false);
				Assert.False(root.activeSelf);
				((GameObject)null).SafeSetActive(true);
				((Component)null).SafeSetActive(true);

				// Inactive objects are covered too.
				root.SetRecursiveLayer(5);
				Assert.Equal(new[] { 5, 5, 5 }, new[] { root.layer, child.layer, grandChild.layer });
				((GameObject)null).SetRecursiveLayer(5);
			});
		}
	}
}
