/*
 * Drives a Unity UI viewer for log files read through ElmenexLogger. A carousel asks this
 * component how many entries exist and which rows to show, and rows are drawn from one of two line
 * buffers. When the requested rows leave the viewed buffer, Parse fills the other buffer and
 * OnLinesParsedViewer swaps the two, so the old lines stay on screen until the new ones arrive.
 * Clicking a row or finding a search hit shows the full entry in pooled Text components. The
 * filter and search menus are turned into regexes and handed to the logger and to UIDESearch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using PrideRen.LoggingModule.BelbeFen;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PrideRen.LoggingModule.DorraNex
{
    public class UIDELogger : UIBehaviour
    {
        /// <summary>
        /// Day.month.year with six fractional digits, so timestamps keep microsecond precision.
        /// </summary>
        public static readonly string TimeFomat = "dd.MM.yyyy HH:mm:ss.ffffff";
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// TicksPerMillisecond is 10000, so this is 10. Entry times are multiplied by it to get
        /// ticks after UnixEpoch: time 1500000 becomes 15000000 ticks, shown as 01.01.1970
        /// 00:00:01.500000.
        /// </summary>
        public static readonly long TicksPerMicrosecond = TimeSpan.TicksPerMillisecond / 1000;

        public UIDEDebugInfo debugInfo;
        public UIDECarousel carousel;
        public UIDEFilterMenu filterMenu;
        public UIDESearchMenu searchMenu;
        public Toggle lastToggle;
        public Dropdown dropdownFiles;

        /// <summary>
        /// Start reads Depth and file paths from this, so it must be assigned before Start runs.
        /// </summary>
        [HideInInspector] public ElmenexLogger deLogger;
        
        /// <summary>
        /// False from a Parse call that returned true until OnLinesParsedViewer runs. While it is
        /// false, OnCountEntry reuses oldCountEntries and starts no new load.
        /// </summary>
        private bool isParsed;
        /// <summary>
        /// True while a UIDESearch search is pending; OnCountEntry starts no loads meanwhile.
        /// </summary>
        private bool isSearching;
        
        private RectTransform rectTransform;
        /// <summary>
        /// Top offset of the detail view, captured in Start and restored when the view collapses.
        /// </summary>
        private float defaultDebugViewerHeight;
        private bool isDebugViewerExpanded;

        /// <summary>
        /// The buffer at currentViewLines is drawn from and the one at currentLoadLines receives
        /// the next Parse; OnLinesParsedViewer swaps the two indices.
        /// </summary>
        private Lines[] swapLines;
        private int currentViewLines = 0;
        private int currentLoadLines = 1;

        /// <summary>
        /// Absolute entry index of the selected row, or -1 for none; search steps start next to it.
        /// </summary>
        private int selectedEntry;
        /// <summary>
        /// Detail text of the selection, colour tags included, which a right click copies.
        /// </summary>
        private string debugInfoText;
        
        private string filePath;
        /// <summary>
        /// Entry count from the last OnCountEntry call made while no parse was pending.
        /// </summary>
        private int oldCountEntries = 0;

        private UIDESearch searcher;

        /// <summary>
        /// Text components for the detail view: the scene's debugInfo text first, then clones of
        /// it.
        /// </summary>
        private List<Text> _debugInfoPool;


        /// <summary>
        /// A run of consecutive parsed entries, where lines[k] holds entry startEntry + k for k
        /// below countLines.
        /// </summary>
        private class Lines
        {
            public List<ReaderRecordLine> lines;
            public int countLines;
            public int startEntry;
            public int endEntry;

            /// <summary>
            /// Starts with 100 reusable records; OnCountEntry appends more when the visible span
            /// needs a bigger window.
            /// </summary>
            public Lines()
            {
                lines = new List<ReaderRecordLine>();
                for (int i = 0; i < 100; i++)
                {
                    lines.Add(new ReaderRecordLine());
                }
            }

            /// <summary>
            /// Keeps the records allocated. With countLines 0, OnDrawUIEntry draws nothing and
            /// OnCountEntry starts a new load.
            /// </summary>
            public void Clear()
            {
                countLines = 0;
                startEntry = 0;
                endEntry = -1;
            }
        }

        /// <summary>
        /// Weights the channels 0.299, 0.587 and 0.114, and returns white when that brightness is
        /// at most 0.5, black otherwise. Red gives 0.299, so white; yellow gives 0.886, so black.
        /// </summary>
        public static Color ContrastColor(Color color)
        {
            double a = 1f - (0.299f * color.r + 0.587f * color.g + 0.114f * color.b);
            float d = 0.0f;
            if (a >= 0.5)
            {
                d = 1.0f;
            }

            return new Color(d, d, d);
        }

        /// <summary>
        /// Unpacks 0xRRGGBBAA; for example, 0xFF000080 gives r 255, g 0, b 0 and a 128.
        /// </summary>
        public static Color32 ToColor(uint value)
        {
            byte r = (byte) ((value >> 24) & 0xFF);
            byte g = (byte) ((value >> 16) & 0xFF);
            byte b = (byte) ((value >> 8) & 0xFF);
            byte a = (byte) (value & 0xFF);

            return new Color32(r, g, b, a);
        }

        /// <summary>
        /// Order matters here. The level panel is created before WriteFilterSettings reads its
        /// toggles, swapLines exists before the carousel refresh because OnCountEntry and
        /// OnDrawUIEntry index it, and searcher is built before SyncSearchSettings writes to it.
        /// </summary>
        protected override void Start()
        {
            DontDestroyOnLoad(gameObject);

            _debugInfoPool = new List<Text>();
            _debugInfoPool.Add(debugInfo.debugInfo);
            
            filterMenu.levelPanel.Create();
            
            selectedEntry = -1;

            rectTransform = (RectTransform) transform;

            carousel.onDrawUIEntry += OnDrawUIEntry;
            carousel.onClickUIEntry += OnClickUIEntry;
            carousel.onCountEntry += OnCountEntry;

            debugInfo.onClickUIDebugInfo += OnClickUIDebugInfo;

            swapLines = new Lines[2];
            for (int i = 0; i < swapLines.Length; i++)
            {
                swapLines[i] = new Lines();
            }

            currentViewLines = 0;
            currentLoadLines = 1;

            isParsed = true;
            isDebugViewerExpanded = false;
            defaultDebugViewerHeight = debugInfo.scrollView.offsetMax.y;
            debugInfo.debugInfo.text = null;

            lastToggle.onValueChanged.AddListener(carousel.OnLastToggle);

            dropdownFiles.ClearOptions();

            List<string> options = new List<string>();
            // Options run from 0 to Depth inclusive; for example, Depth 3 gives 0, 1, 2 and 3.
            int count = deLogger.Depth;
            for (int i = 0; i <= count; i++)
            {
                options.Add(i.ToString());
            }

            dropdownFiles.AddOptions(options);

            filePath = deLogger.GetFilePath(0);
            carousel.OnLastToggle(lastToggle.isOn);
            carousel.Refresh();

            WriteFilterSettings();

            searcher = new UIDESearch();
            searcher.deLogger = deLogger;
            searcher.onResult += OnSearchResult;
            SyncSearchSettings();
        }

        /// <summary>
        /// Drops the old file's buffered lines and copies the new file's stored filter, if any,
        /// into the menu.
        /// </summary>
        public void OnSelectFile(int index)
        {
            filePath = deLogger.GetFilePath(index);
            carousel.OnLastToggle(lastToggle.isOn);

            Clear();

            ReadFilterSettings();
        }

        /// <summary>
        /// Turns follow-last off first, because OnCountEntry pins the view to the buffer end while
        /// it is on.
        /// </summary>
        public void OnBegin()
        {
            lastToggle.isOn = false;
            carousel.ToBegin();
        }

        public void OnEnd()
        {
            lastToggle.isOn = false;
            carousel.ToEnd();
        }

        public void OnClickUpdateFilter()
        {
            WriteFilterSettings();
            carousel.OnLastToggle(lastToggle.isOn);
        }

        /// <summary>
        /// Searches backward from the entry before the selection. With nothing selected the start
        /// is -2, so PrevSearch returns false.
        /// </summary>
        public void OnClickPrevSearch()
        {
            SyncSearchSettings();
            isSearching = searcher.PrevSearch(selectedEntry - 1, filePath);
        }

        /// <summary>
        /// Searches forward from the entry after the selection; with nothing selected this starts
        /// at entry 0.
        /// </summary>
        public void OnClickNextSearch()
        {
            SyncSearchSettings();
            isSearching = searcher.NextSearch(selectedEntry + 1, filePath);
        }

        private void OnSearchResult(int offset, ReaderRecordLine line)
        {
            // Offset -1 or a null line means no match, so the selection is kept.
            if (line != null && offset >= 0)
            {
                SelectEntry(line, offset);
            }

            isSearching = false;
        }

        /// <summary>
        /// Returns the entry count and fits range to the rows the viewed buffer can draw. When the
        /// requested rows fall outside that buffer, it starts a load into the other one.
        /// </summary>
        private int OnCountEntry(UIDECarousel.EntryRange range)
        {
            Lines viewingLines = swapLines[currentViewLines];

            range.startEntry = viewingLines.startEntry;
            range.endEntry = viewingLines.endEntry;

            int countEntries = oldCountEntries;
            if (isParsed)
            {
                countEntries = deLogger.GetCountEntries(filePath);
                oldCountEntries = countEntries;
            }

            // With no entries, max below min makes the range empty.
            if (countEntries < 1)
            {
                range.maxViewedEntry = range.minViewedEntry - 1;
                return 0;
            }

            if (range.maxViewedEntry > countEntries - 1)
            {
                range.maxViewedEntry = countEntries - 1;
            }

            // One less than the number of rows; rows 500 to 520 give 20.
            int countViewedEntries = range.maxViewedEntry - range.minViewedEntry;

            // Each flag tests one end of the requested rows against the viewed run
            // startEntry..endEntry.
            bool isMoveToEnd = range.minViewedEntry < viewingLines.startEntry;
            bool isMoveToStart = range.minViewedEntry > viewingLines.endEntry;
            bool isMoveToEndPrev = range.maxViewedEntry < viewingLines.startEntry;
            bool isMoveToStartPrev = range.maxViewedEntry > viewingLines.endEntry;

            if (!isSearching && isParsed)
            {
                if (isMoveToEnd || isMoveToStart || isMoveToEndPrev || isMoveToStartPrev
                    || viewingLines.countLines < 1
                    || range.maxViewedEntry > countEntries - 1)
                {
                    Lines loadingLines = swapLines[currentLoadLines];
                    int countLines = loadingLines.lines.Count;

                    // The load window is four times the visible span so that small scrolls stay
                    // inside the cached lines; the buffer that receives it grows to fit.
                    int linesToVisible = countViewedEntries * 4;
                    if (linesToVisible > countLines)
                    {
                        int countAdd = linesToVisible - countLines;
                        for (int i = 0; i < countAdd; i++)
                        {
                            loadingLines.lines.Add(new ReaderRecordLine());
                        }

                        countLines = loadingLines.lines.Count;
                    }

                    // Centres the block on the last requested row. Rows 500 to 520 with 100
                    // records start the load at 470, while rows 25 to 45 give -5, clamped to 0.
                    int offset = range.maxViewedEntry - (countLines / 2);
                    if (offset < 0)
                    {
                        offset = 0;
                    }

                    isParsed = !deLogger.Parse(OnLinesParsedViewer, null, loadingLines.lines, loadingLines.lines.Count,
                        filePath, offset);
                }
            }

            // From here the range is fitted to the run already on screen, not the one being
            // loaded, starting with ending it at that run's last entry.
            range.maxViewedEntry = viewingLines.endEntry;

            // The rows start before the run, so its first rows are shown instead.
            if (isMoveToEnd)
            {
                range.minViewedEntry = viewingLines.startEntry;
                range.maxViewedEntry = viewingLines.startEntry + countViewedEntries;
            }

            // The rows run past the run's end, or follow-last is on, so the window is pinned to
            // the run's end and clamped at entry 0.
            if (isMoveToStartPrev || lastToggle.isOn)
            {
                range.minViewedEntry = viewingLines.endEntry - countViewedEntries;
                if (range.minViewedEntry < 0)
                {
                    range.minViewedEntry = 0;
                }

                range.maxViewedEntry = viewingLines.endEntry;
            }

            // The rows lie wholly after or wholly before the run, so nothing is shown until the
            // new run arrives.
            if (isMoveToStart || isMoveToEndPrev)
            {
                range.maxViewedEntry = range.minViewedEntry - 1;
            }

            return countEntries;
        }

        private void OnDrawUIEntry(int i, UIDELoggerEntry uiEntry)
        {
            Lines viewingLines = swapLines[currentViewLines];

            if (viewingLines.countLines < 1)
            {
                return;
            }

            // Maps absolute entry i to a record; i 475 with startEntry 470 reads lines[5].
            int offset = i - viewingLines.startEntry;
            if (offset >= viewingLines.countLines || offset < 0)
            {
                return;
            }

            ReaderRecordLine line = viewingLines.lines[offset];

            uiEntry.title.text = UnixEpoch.AddTicks(line.time * TicksPerMicrosecond).ToString(TimeFomat) +
                                 $" [{line.ThreadId} : {line.number}]: " + line.title;

            // The selected row is black and the others use their level colour; the title takes the
            // contrasting colour.
            uiEntry.background.color = selectedEntry < 0 || selectedEntry != i
                ? ToColor(line.level.Color)
                : (Color32) Color.black;
            uiEntry.title.color = ContrastColor(uiEntry.background.color);
        }

        private void OnClickUIEntry(int offset, UIDELoggerEntry uiEntry)
        {
            Lines viewingLines = swapLines[currentViewLines];
            // offset is the absolute entry index; clicks on rows outside the viewed run are
            // ignored.
            int index = offset - viewingLines.startEntry;
            if (index >= viewingLines.countLines || index < 0)
            {
                return;
            }

            SelectEntry(viewingLines.lines[index], offset);
        }

        private void SelectEntry(ReaderRecordLine line, int offset)
        {
            // Follow-last would pin the view to the buffer end away from the selection.
            lastToggle.isOn = false;

            string debugData = UnixEpoch.AddTicks(line.time * TicksPerMicrosecond).ToString(TimeFomat) +
                               $" [{line.ThreadId} : {line.number}]: " + line.title + "\n" + line.debugData;

            if (searcher.searchRegex != null)
            {
                // $0 is the whole match, so each match is wrapped in a red rich-text tag.
                debugData = searcher.searchRegex.Replace(debugData, "<color=red>$0</color>");
            }

            // Hides every pooled Text so GetPoolEntry hands them out again from the first.
            RetainPoolEntries();
            
            if (debugData.Length > 15000)
            {
                SplitEvery(debugData, 15000);
            }
            else
            {
                Text textPool = GetPoolEntry();
                textPool.text = debugData;
            }
            
            selectedEntry = offset;
            debugInfoText = debugData;

            carousel.To(offset);
            // The refresh redraws the newly selected row black.
            carousel.Refresh();
        }
        
        /// <summary>
        /// Cuts str into pieces of at most chunkSize characters, each going to its own pooled Text.
        /// Each cut is made just before the last newline in the window, so that newline begins the
        /// next piece. With chunkSize 15000 and a newline at 14000, the first piece has 14000
        /// characters.
        /// </summary>
        void SplitEvery(string str, int chunkSize)
        {
            int offset = 0;
            while (true)
            {
                string result = null;
                while ( offset < str.Length ) {
                    int countChars = offset + chunkSize;
                    if (countChars >= str.Length)
                    {
                        countChars = str.Length;
                    }
                    else
                    {
                        // The scan stops at offset, so a newline at the window's start never
                        // yields an empty piece. Without any newline the cut falls at chunkSize.
                        while ((str[countChars] != '\n') && (countChars > offset))
                        {
                            countChars--;
                        }
                        if (countChars == offset)
                        {
                            countChars = offset + chunkSize;
                        }
                    }
                    
                    result = str.Substring(offset, countChars - offset);
                    if (string.IsNullOrEmpty(result))
                    {
                        break;
                    }

                    Text textPool = GetPoolEntry();
                    textPool.text = result;
                    
                    offset = countChars;
                    result = null;
                }

                if (string.IsNullOrEmpty(result))
                {
                    break;
                }
            }
        }

        private void RetainPoolEntries()
        {
            for (int i = 0, iMax = _debugInfoPool.Count; i < iMax; i++)
            {
                _debugInfoPool[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns the first inactive Text, or clones the template under the same parent when all
        /// are in use, so the pool only grows.
        /// </summary>
        private Text GetPoolEntry()
        {
            Text textPool = null;
            for (int i = 0, iMax = _debugInfoPool.Count; i < iMax; i++)
            {
                Text text = _debugInfoPool[i];
                if (!text.gameObject.activeSelf)
                {
                    textPool = text;
                    break;
                }
            }

            if (textPool == null)
            {
                var inst = Instantiate(debugInfo.debugInfo.gameObject, debugInfo.debugInfo.transform.parent);
                textPool = inst.GetComponent<Text>();
                _debugInfoPool.Add(textPool);
            }

            textPool.gameObject.SetActive(true);
            return textPool;
        }

        private void OnClickUIDebugInfo(PointerEventData eventData)
        {
            // A right click copies the selection. Any other click, or a null event, toggles the
            // view between its saved height and this component's top offset.
            if (eventData != null && eventData.button == PointerEventData.InputButton.Right)
            {
                GUIUtility.systemCopyBuffer = debugInfoText;
                return;
            }

            isDebugViewerExpanded = !isDebugViewerExpanded;
            debugInfo.scrollView.offsetMin = new Vector2(0, 0);
            debugInfo.scrollView.offsetMax = new Vector2(0,
                !isDebugViewerExpanded ? defaultDebugViewerHeight : rectTransform.offsetMax.y);
        }

        private void OnLinesParsedViewer(ResultParse result)
        {
            // The run just filled becomes the drawn one and the old one takes the next load.
            // Offset 470 with count 100 covers entries 470 to 569.
            int swap = currentViewLines;
            currentViewLines = currentLoadLines;
            currentLoadLines = swap;

            Lines viewingLines = swapLines[currentViewLines];
            viewingLines.startEntry = result.offset;
            viewingLines.endEntry = result.offset + result.count - 1;
            viewingLines.countLines = result.count;

            isParsed = true;
            carousel.Refresh();
        }

        private void ClearUIEntry(UIDELoggerEntry uiEntry)
        {
            uiEntry.background.color = Color.white;
            uiEntry.title.color = Color.white;
        }

        /// <summary>
        /// Without a stored filter the menu keeps its state; the whole-word and regex toggles
        /// follow whether each Regex is set.
        /// </summary>
        private void ReadFilterSettings()
        {
            EntryReaderFilter filter = deLogger.GetEntryReaderFilter(filePath);
            if (filter == null)
            {
                return;
            }

            int count = filterMenu.levelPanel.uiLevels.Length;
            for (int i = 0; i < count; i++)
            {
                UIDELoggerLevel level = filterMenu.levelPanel.uiLevels[i];
                level.toggle.isOn = filter.levels[level.assignedLevel.Value];
            }

            filterMenu.caseSensitivity.isOn = filter.caseSensitivity;
            filterMenu.wholeWord.isOn = filter.wholeWord != null;
            
            filterMenu.inputField.text = filter.text;
            filterMenu.regularExpression.isOn = filter.regex != null;
        }

        private void Clear()
        {
            carousel.Clear();

            for (int i = 0; i < swapLines.Length; i++)
            {
                swapLines[i].Clear();
            }

            // Clearing isParsed lets the next OnCountEntry start a load for the new data.
            isParsed = true;
        }

        /// <summary>
        /// With every level on and no text the filter is removed. Otherwise the stored or a new
        /// filter is updated, and the buffers are cleared so lines read under the old filter are
        /// not drawn.
        /// </summary>
        private void WriteFilterSettings()
        {
            bool foundAll = true;
            int count = filterMenu.levelPanel.uiLevels.Length;
            for (int i = 0; i < count; i++)
            {
                UIDELoggerLevel level = filterMenu.levelPanel.uiLevels[i];
                if (!level.toggle.isOn)
                {
                    foundAll = false;
                }
            }

            if (String.IsNullOrEmpty(filterMenu.inputField.text))
            {
                if (foundAll)
                {
                    Clear();
                    deLogger.SetEntryReaderFilter(null, filePath);
                    return;
                }
            }

            // Reusing the stored filter keeps fields not set below, such as the regexes when the
            // text is empty.
            EntryReaderFilter filter = deLogger.GetEntryReaderFilter(filePath);
            if (filter == null)
            {
                filter = new EntryReaderFilter();
            }

            for (int i = 0; i < count; i++)
            {
                UIDELoggerLevel level = filterMenu.levelPanel.uiLevels[i];
                filter.levels[level.assignedLevel.Value] = level.toggle.isOn;
            }

            if (!String.IsNullOrEmpty(filterMenu.inputField.text))
            {
                filter.caseSensitivity = filterMenu.caseSensitivity.isOn;
                filter.text = filterMenu.inputField.text;

                RegexOptions op = RegexOptions.Multiline;
                if (!filter.caseSensitivity)
                {
                    op = op | RegexOptions.IgnoreCase;
                }

                // An invalid pattern makes the Regex constructor throw ArgumentException before
                // Clear and SetEntryReaderFilter run.
                filter.regex = !filterMenu.regularExpression.isOn
                    ? null
                    : new Regex(filterMenu.inputField.text, op);

                string wholeWordText = filterMenu.regularExpression.isOn
                    ? filterMenu.inputField.text
                    : Regex.Escape(filterMenu.inputField.text);

                // Plain text is escaped first, so a.b becomes \ba\.b\b.
                filter.wholeWord = !filterMenu.wholeWord.isOn
                    ? null
                    : new Regex(@"\b" + wholeWordText + @"\b", op);
            }
            else
            {
                filter.text = String.Empty;
            }

            Clear();

            deLogger.SetEntryReaderFilter(filter, filePath);
        }

        /// <summary>
        /// Empty input sets searchRegex to null, which makes both searches return false and turns
        /// highlighting off. Whole word applies only when regular expression is off.
        /// </summary>
        private void SyncSearchSettings()
        {
            if (string.IsNullOrEmpty(searchMenu.inputField.text))
            {
                searcher.searchRegex = null;
                return;
            }
            
            RegexOptions op = RegexOptions.Multiline;
            if (!searchMenu.caseSensitivity.isOn)
            {
                op = op | RegexOptions.IgnoreCase;
            }

            if (searchMenu.regularExpression.isOn)
            {
                searcher.searchRegex = new Regex(searchMenu.inputField.text, op);
            }
            else
            {
                string strEscape = Regex.Escape(searchMenu.inputField.text);
                searcher.searchRegex = !searchMenu.wholeWord.isOn
                    ? new Regex(strEscape, op)
                    : new Regex(@"\b" + strEscape + @"\b", op);
            }
        }
    }
}
