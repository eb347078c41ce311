/*
 * Exercises the log viewer, opened from its LoggerViewer prefab over an ElmenexLogger that writes
 * into a per-test temporary folder, with frames run on TestHost's main thread. The constructor
 * sets an 800 by 1000 screen, editor mode and a hook that collects engine exceptions. Dispose
 * undoes each of these, stops the logger, waits for its writer and reader threads, then deletes
 * the folder. Start registers the logger, a fresh EventSystem and the viewer, then runs one frame.
 * Tests write entries through Write and open the viewer with keys or swipes; since entries load in
 * the background, they poll the visible rows with FramesUntil before asserting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PrideRen.EventModel;
using PrideRen.LoggingModule.BelbeFen;
using PrideRen.LoggingModule.DorraNex;
using PrideRen.Unity.Events;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PrideRen.Tests
{
	/// <summary>
	/// 008: the log viewer over a real ElmenexLogger, opened from its LoggerViewer prefab and run
	/// by the UnityEngine stand-in's frames on TestHost's main thread, as UnityHost runs it.
	/// </summary>
	public class Part008ViewerTests : IDisposable
	{
		/// <summary>
		/// Each row is taken as 20 px tall to turn row numbers into scroll offsets and click
		/// positions; row 50, for example, is at 1000 px.
		/// </summary>
		const float RowHeight = 20;

		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own folder and log
		/// file.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "p008-" + Guid.NewGuid().ToString("N"));
		readonly List<string> engineErrors = new List<string>();
		readonly List<bool> toggles = new List<bool>();
		ElmenexLogger log;

		string LogPath { get { return Path.Combine(dir, "app.log"); } }

		public Part008ViewerTests() {
			Directory.CreateDirectory(dir);
			Screen.width = 800;
			Screen.height = 1000;
			Application.isEditor = true;
			// Collected exceptions let tests assert that none reached the engine log.
			Application.logMessageReceived += OnEngineLog;
		}

		public void Dispose() {
			TestHost.OnMain(PlayerLoop.Quit);
			Application.logMessageReceived -= OnEngineLog;
			Application.isEditor = false;
			Screen.width = Screen.height = 0;
			StopLogger();
			GlobalEvents.Dispose();
			Directory.Delete(dir, true);
		}

		void OnEngineLog(string condition, string stackTrace, LogType type) {
			// Only exceptions are kept, each with its stack trace; other log types are ignored.
			if (type == LogType.Exception) engineErrors.Add(condition + "\n" + stackTrace);
		}

		/// <summary>Registers ElmenexLogger, the Unity EventSystem and the viewer, as UnityHost does.</summary>
		void Start(int depth = 0, int readerTasks = 100) {
			TestHost.OnMain(() => {
				log = new ElmenexLogger(LogPath, depth, maxCountTasksInReader: readerTasks);
				Assert.True(ElmenexModule.Register(log));
				// GlobalEvents is disposed before the EventSystem registers, so that module can
				// set it up afresh.
				GlobalEvents.Dispose();
				Assert.True(ElmenexModule.Register(new EventSystem()));
				// Every viewer toggle is recorded, opening as true and closing as false.
				GlobalEvents.GetEvent<ElmenexLoggerViewerToggleEvent>().Subscribe(toggles.Add, ThreadOption.PublisherThread, true);
				Assert.True(ElmenexModule.Register(new ElmenexLoggerViewer(log)));
			});
			Frames(1);
		}

		static void StopLogger() {
			ElmenexModule.DisposeAll();
			Logs.Dispose();
			// Waits up to five seconds for the writer and reader to stop, so a later logger does
			// not start while they still run.
			Assert.True(SpinWait.SpinUntil(() => !LoggerWriter.IsStarted && !LoggerReader.IsStarted, 5000));
		}

		/// <summary>Logs "prefix first" .. through Logs, every tenth an ERROR, and waits until they are indexed.</summary>
		static void Write(ElmenexLogger logger, int count, string prefix = "entry ", int first = 0) {
			// The count before writing is kept, so Write waits for exactly count new entries;
			// writing 30 into an empty log waits until GetCountEntries is 30.
			int before = logger.GetCountEntries();
			for (int i = first; i < first + count; i++)
				Logs.Add(prefix + i, null, i % 10 == 0 ? LoggerLevel.ERROR : LoggerLevel.INFO);
			Assert.True(SpinWait.SpinUntil(() => logger.GetCountEntries() == before + count, 5000));
		}

		static void Frames(int count) {
			TestHost.OnMain(() => {
				for (int i = 0; i < count; i++) PlayerLoop.RunFrame(0.02f);
			});
		}

		static bool FramesUntil(Func<bool> condition) {
			// At most 1000 frames, with 5 ms sleeps between them, give the background loading
			// time; the condition is checked once more for the result.
			for (int i = 0; i < 1000 && !condition(); i++) {
				Frames(1);
				Thread.Sleep(5);
			}
			return condition();
		}

		static UIDELogger Viewer() {
			// Instantiated objects carry the "(Clone)" suffix; a null result means the viewer is
			// closed.
			GameObject viewer = GameObject.Find("LoggerViewer(Clone)");
			return viewer == null ? null : viewer.GetComponent<UIDELogger>();
		}

		/// <summary>The player presses L with a modifier, in the editor.</summary>
		static void PressL(KeyCode modifier) {
			Input.SetKey(modifier, true);
			Input.SetKey(KeyCode.L, true);
			// L goes down and up before the frame runs, while the modifier stays held through it.
			Input.SetKey(KeyCode.L, false);
			Frames(1);
			Input.SetKey(modifier, false);
		}

		/// <summary>Two fingers travel half the screen height, 100 px a frame; step -1 is down.</summary>
		static void Swipe(int step) {
			// Downward, y starts at 900 and five moves of 100 reach 400: 500 px, half the 1000 px
			// screen. The loop's last increment leaves y at 300 for the Ended touches.
			float y = step < 0 ? 900 : 100;
			for (int i = 0; i <= 5; i++, y += step * 100) {
				TouchPhase phase = i == 0 ? TouchPhase.Began : TouchPhase.Moved;
				Input.SetTouches(Finger(0, phase, y, step), Finger(1, phase, y, step));
				Frames(1);
			}
			Input.SetTouches(Finger(0, TouchPhase.Ended, y, 0), Finger(1, TouchPhase.Ended, y, 0));
			Frames(2);
		}

		static Touch Finger(int id, TouchPhase phase, float y, int step) {
			// The fingers stand 200 px apart, at x 300 and 500; deltaPosition is set only while
			// Moved.
			return new Touch { fingerId = id, phase = phase, position = new Vector2(300 + 200 * id, y), deltaPosition = new Vector2(0, phase == TouchPhase.Moved ? step * 100 : 0) };
		}

		/// <summary>The rows inside the list's viewport, top first.</summary>
		static List<UIDELoggerEntry> Rows(UIDELogger ui) {
			// A row is kept when its top edge, -offsetMax.y, lies between the scroll offset top
			// and top + height, with 1 px slack; at top 1000 the row at 1000 is kept. Sorting by
			// offsetMax.y descending puts the top row first.
			float top = ui.carousel.content.anchoredPosition.y, height = ((RectTransform)ui.carousel.transform).rect.height;
			return ui.carousel.content.GetComponentsInChildren<UIDELoggerEntry>()
				.Where(r => -r.rectTransform.offsetMax.y > top - 1 && -r.rectTransform.offsetMax.y < top + height - 1)
				.OrderByDescending(r => r.rectTransform.offsetMax.y).ToList();
		}

		/// <summary>The titles the visible rows show.</summary>
		static List<string> Titles(UIDELogger ui) {
			// The title is cut after "]: " and trailing whitespace is trimmed, so "... [1 : 2]:
			// entry 20\n" becomes "entry 20"; a null text stays null.
			return Rows(ui).Select(r => r.title.text == null ? null : r.title.text.Substring(r.title.text.IndexOf("]: ") + 3).TrimEnd()).ToList();
		}

		static List<string> Entries(params int[] numbers) {
			return numbers.Select(n => "entry " + n).ToList();
		}

		static int[] Range(int first, int count) {
			return Enumerable.Range(first, count).ToArray();
		}

		static bool Shows(UIDELogger ui, List<string> titles) {
			return Titles(ui).SequenceEqual(titles);
		}

		/// <summary>A click on the list's visible row, as the engine's event system sends it.</summary>
		static void Click(UIDELogger ui, int row, PointerEventData.InputButton button = PointerEventData.InputButton.Left) {
			// The y position is the middle of the given row below the list's top: row 2 gives
			// -(2.5 * 20) = -50.
			PointerEventData click = new PointerEventData { button = button, position = new Vector2(10, -(row + 0.5f) * RowHeight) };
			TestHost.OnMain(() => ui.carousel.OnPointerClick(click));
		}

		static string Rgba(Color color) {
			// Comparing the Color32 bytes avoids float noise in the channel values.
			Color32 c = color;
			return string.Format("{0},{1},{2},{3}", c.r, c.g, c.b, c.a);
		}

		UIDELogger Open(int entries) {
			Write(log, entries);
			PressL(KeyCode.LeftControl);
			UIDELogger ui = Viewer();
			Assert.NotNull(ui);
			return ui;
		}

		[Fact]
		public void KeysAndTwoFingerSwipesOpenAndCloseTheViewer() {
			Start();
			// Outside the editor Ctrl+L must not open the viewer, and in the editor L alone must
			// not either.
			Application.isEditor = false;
			PressL(KeyCode.LeftControl);
			Assert.Null(Viewer());
			Application.isEditor = true;
			Input.SetKey(KeyCode.L, true);
			Input.SetKey(KeyCode.L, false);
			Frames(1);
			Assert.Null(Viewer());

			PressL(KeyCode.LeftControl);
			Assert.NotNull(Viewer());
			// Right Alt with L closes it too; a downward swipe opens the viewer and an upward one
			// closes it.
			PressL(KeyCode.RightAlt);
			Assert.Null(Viewer());
			Swipe(-1);
			Assert.NotNull(Viewer());
			Swipe(1);
			Assert.Null(Viewer());
			Assert.Equal(new[] { true, false, true, false }, toggles);
			Assert.Empty(engineErrors);
		}

		[Fact]
		public void OneFingerTapDoesNotSpoilTheNextSwipe() {
			Start();
			// A single finger touching and lifting must not count toward the two-finger gesture
			// that follows.
			Input.SetTouches(Finger(0, TouchPhase.Began, 500, 0));
			Frames(1);
			Input.SetTouches(Finger(0, TouchPhase.Ended, 500, 0));
			Frames(2);
			Swipe(-1);
			Assert.NotNull(Viewer());
		}

		[Fact]
		public void ListShowsTheEntriesFollowsTheLastAndJumpsToBeginAndEnd() {
			Start();
			UIDELogger ui = Open(30);
			// Following the last entry, the list shows the newest ten, 20..29.
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(20, 10)))), string.Join("|", Titles(ui)));
			List<UIDELoggerEntry> rows = Rows(ui);
			// A title holds the date, the time to microseconds, two numbers in brackets, the
			// message and a newline.
			Assert.Matches(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d\.\d{6} \[\d+ : \d+\]: entry 20\n$", rows[0].title.text);
			// Entry 20 is an ERROR and 21 an INFO, and each row's background takes its level's
			// colour.
			Assert.Equal(Rgba(UIDELogger.ToColor(LoggerLevel.ERROR.Color)), Rgba(rows[0].background.color));
			Assert.Equal(Rgba(UIDELogger.ToColor(LoggerLevel.INFO.Color)), Rgba(rows[1].background.color));

			Write(log, 5, first: 30);
			// Five more entries move the list on to 25..34 while it follows the last.
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(25, 10)))), string.Join("|", Titles(ui)));
			TestHost.OnMain(ui.OnBegin);
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(0, 10)))), string.Join("|", Titles(ui)));
			// Jumping to the beginning switches following off.
			Assert.False(ui.lastToggle.isOn);
			TestHost.OnMain(ui.OnEnd);
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(25, 10)))), string.Join("|", Titles(ui)));
			Assert.Empty(engineErrors);
		}

		[Fact]
		public void ClickingAnEntryFillsTheDetailsAndARightClickCopiesThem() {
			Start();
			UIDELogger ui = Open(30);
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(20, 10)))));
			string row = Rows(ui)[2].title.text;
			Click(ui, 2);
			Frames(1);
			// The details of a single selected row are its title plus a newline, and the selected
			// row turns black.
			Assert.Equal(row + "\n", ui.debugInfo.debugInfo.text);
			Assert.Equal(Rgba(Color.black), Rgba(Rows(ui)[2].background.color));
			Click(ui, 0);
			Frames(1);
			// Clicking another row puts its title first, followed by a "----------" separator
			// line.
			Assert.StartsWith(Rows(ui)[0].title.text + "\n----------\n", ui.debugInfo.debugInfo.text);
			TestHost.OnMain(() => ui.debugInfo.OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right }));
			// A right click on the details copies their text to the system clipboard.
			Assert.Equal(ui.debugInfo.debugInfo.text, GUIUtility.systemCopyBuffer);
			Assert.Empty(engineErrors);
		}

		[Fact]
		public void ClickingTheRowAtTheTopKeepsTheListInPlace() {
			Start();
			UIDELogger ui = Open(100);
			TestHost.OnMain(ui.OnBegin);
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(0, 10)))));
			// Scrolling to 50 * 20 = 1000 px puts entry 50 at the top.
			TestHost.OnMain(() => ui.carousel.content.anchoredPosition = new Vector2(0, 50 * RowHeight));
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(50, 10)))), string.Join("|", Titles(ui)));
			UIDELoggerEntry clicked = null;
			TestHost.OnMain(() => ui.carousel.onClickUIEntry += (index, row) => clicked = row);
			Click(ui, 0);
			Assert.Equal(50 * RowHeight, ui.carousel.content.anchoredPosition.y);
			Assert.StartsWith(Rows(ui)[0].title.text, ui.debugInfo.debugInfo.text);
			// The click's handlers get the clicked row, not the pool's first, placed above it.
			Assert.Equal(Rows(ui)[0].title.text, clicked.title.text);
		}

		[Fact]
		public void TheDrawnWindowStaysWhileTheNextOneLoads() {
			// One reader slot: a Parse of our own is taken only once the viewer's is done.
			Start(readerTasks: 1);
			UIDELogger ui = Open(300);
			TestHost.OnMain(ui.OnBegin);
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(0, 10)))));
			// Rows 95.. need entries past the loaded window 0..99: the frame starts loading 65..164.
			TestHost.OnMain(() => ui.carousel.content.anchoredPosition = new Vector2(0, 95 * RowHeight));
			Frames(1);
			List<ReaderRecordLine> probe = new List<ReaderRecordLine> { new ReaderRecordLine() };
			Assert.True(SpinWait.SpinUntil(() => log.Parse(r => { }, null, probe, 1, null, 0), 5000));
			Click(ui, 0);
			// No frame runs between the probe and the click, and the details must still name entry
			// 95, the row drawn at the top.
			Assert.Contains("]: entry 95\n", ui.debugInfo.debugInfo.text);
		}

		[Fact]
		public void ATallListLoadsAWindowCoveringEveryRowItShows() {
			// One reader slot: a Parse of our own is taken only once the viewer's is done.
			Start(readerTasks: 1);
			UIDELogger ui = Open(300);
			TestHost.OnMain(ui.OnBegin);
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(0, 10)))));
			// 50 rows tall at row 150: the frame loads four times the span the list asks for.
			TestHost.OnMain(() => {
				((RectTransform)ui.carousel.transform).sizeDelta = new Vector2(800, 50 * RowHeight);
				ui.carousel.content.anchoredPosition = new Vector2(0, 150 * RowHeight);
			});
			Frames(1);
			List<ReaderRecordLine> probe = new List<ReaderRecordLine> { new ReaderRecordLine() };
			Assert.True(SpinWait.SpinUntil(() => log.Parse(r => { }, null, probe, 1, null, 0), 5000));
			// The next frame draws that window.
			Frames(1);
			// All 50 visible rows, 150..199, come from the window loaded in the previous frame.
			Assert.Equal(Entries(Range(150, 50)), Titles(ui));
		}

		[Fact]
		public void FiltersByLevelsAndByTextAndRemovingTheFilterShowsEverything() {
			Start();
			UIDELogger ui = Open(300);
			TestHost.OnMain(ui.OnBegin);
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(0, 10)))));
			UIDEFilterMenu filter = ui.filterMenu;
			TestHost.OnMain(() => {
				// Clearing every level and switching only ERROR back on leaves entries 0, 10, 20
				// .. visible.
				filter.levelPanel.OnClickClearAll();
				filter.levelPanel.uiLevels.Single(l => l.assignedLevel == LoggerLevel.ERROR).toggle.isOn = true;
				ui.OnClickUpdateFilter();
			});
			Assert.True(FramesUntil(() => Shows(ui, Entries(0, 10, 20, 30, 40, 50, 60, 70, 80, 90))), string.Join("|", Titles(ui)));
			// The logger's count follows the filter: 30 of the 300 entries are errors.
			Assert.Equal(30, log.GetCountEntries());

			TestHost.OnMain(() => {
				filter.levelPanel.OnClickSelectAll();
				ui.OnClickUpdateFilter();
			});
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(0, 10)))), string.Join("|", Titles(ui)));

			TestHost.OnMain(() => {
				// The text differs in case from the entries, and whole-word matching keeps entries
				// such as 50 and 51 out, so only entry 5 shows.
				filter.inputField.text = "ENTRY 5";
				filter.wholeWord.isOn = true;
				ui.OnClickUpdateFilter();
			});
			Assert.True(FramesUntil(() => Shows(ui, Entries(5))), string.Join("|", Titles(ui)));
			TestHost.OnMain(() => {
				// With regular expressions on, "entry 1\d$" matches 10..19 only, since the end
				// anchor excludes 100..199.
				filter.inputField.text = @"entry 1\d$";
				filter.wholeWord.isOn = false;
				filter.regularExpression.isOn = true;
				ui.OnClickUpdateFilter();
			});
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(10, 10)))), string.Join("|", Titles(ui)));

			TestHost.OnMain(() => {
				// An empty text lifts the filter, and all 300 entries count again.
				filter.inputField.text = "";
				ui.OnClickUpdateFilter();
			});
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(0, 10)))), string.Join("|", Titles(ui)));
			Assert.Equal(300, log.GetCountEntries());
			Assert.Empty(engineErrors);
		}

		[Fact]
		public void SearchesNextAndPreviousAndMarksTheHit() {
			Start();
			UIDELogger ui = Open(30);
			TestHost.OnMain(ui.OnBegin);
			Assert.True(FramesUntil(() => Shows(ui, Entries(Range(0, 10)))));
			ui.searchMenu.inputField.text = "Entry 1";
			TestHost.OnMain(ui.OnClickNextSearch);
			// The search text differs in case from the entries; the first hit, entry 1, is shown
			// in the details with the match in red.
			Assert.True(FramesUntil(() => ui.debugInfo.debugInfo.text != null && ui.debugInfo.debugInfo.text.Contains("]: <color=red>entry 1</color>\n")));
			TestHost.OnMain(ui.OnClickNextSearch);
			// The next hit is entry 10, where "entry 1" matches only its start, and its row is
			// marked black.
			Assert.True(FramesUntil(() => ui.debugInfo.debugInfo.text.Contains("]: <color=red>entry 1</color>0\n")));
			Assert.True(FramesUntil(() => Rows(ui).Any(r => r.title.text.EndsWith("]: entry 10\n") && Rgba(r.background.color) == Rgba(Color.black))));
			TestHost.OnMain(ui.OnClickPrevSearch);
			// Searching back returns to entry 1.
			Assert.True(FramesUntil(() => ui.debugInfo.debugInfo.text.Contains("]: <color=red>entry 1</color>\n")));
			Assert.Empty(engineErrors);
		}

		[Fact]
		public void ChoosingARotatedFileShowsItsEntries() {
			TestHost.OnMain(() => { });
			// A depth-1 logger writes three "old" entries to the same path and is stopped. The new
			// depth-1 logger then lists files "0" and "1", and file 1 holds the old entries.
			ElmenexLogger old = new ElmenexLogger(LogPath, 1);
			Assert.True(ElmenexModule.Register(old));
			Write(old, 3, "old ");
			StopLogger();
			Start(depth: 1);
			UIDELogger ui = Open(2);
			Assert.True(FramesUntil(() => Shows(ui, Entries(0, 1))));
			Assert.Equal(new[] { "0", "1" }, ui.dropdownFiles.options.Select(o => o.text));
			TestHost.OnMain(() => ui.OnSelectFile(1));
			Assert.True(FramesUntil(() => Titles(ui).SequenceEqual(new[] { "old 0", "old 1", "old 2" })), string.Join("|", Titles(ui)));
			Assert.Empty(engineErrors);
		}
	}
}
