/*
 * Finds the previous or next entry matching searchRegex by having ElmenexLogger.Parse read blocks
 * of up to 100 entries into a reused buffer. A per-line callback records matches. A completion
 * callback then either starts the next block, walking back toward entry 0 or forward toward the
 * entry count, or reports through onResult. Offset -1 with a null line means nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PrideRen.LoggingModule.BelbeFen;

namespace PrideRen.LoggingModule.DorraNex
{
    public class UIDESearch
    {
        public Regex searchRegex;
        public Action<int, ReaderRecordLine> onResult;
        public ElmenexLogger deLogger;

        /// <summary>
        /// Lowest entry of the current backward block; a line below it makes the callback return
        /// false.
        /// </summary>
        private int startSearch;
        private int countSearch;
        private int lastFinded;
        private ReaderRecordLine lastFindedLine;
        private List<ReaderRecordLine> lines;
        private string filePath;

        public UIDESearch()
        {
            lines = new List<ReaderRecordLine>();
            for (int i = 0; i < 100; i++)
            {
                lines.Add(new ReaderRecordLine());
            }
        }

        /// <summary>
        /// start is inclusive, and the block reaches back at most lines.Count entries: start 250
        /// scans 151 to 250, while start 30 scans 0 to 30. Returns false with no regex or a
        /// negative start.
        /// </summary>
        public bool PrevSearch(int start, string filePath)
        {
            if (searchRegex == null || start < 0)
            {
                return false;
            }

            this.filePath = filePath;

            lastFinded = -1;
            lastFindedLine = null;

            startSearch = start - lines.Count + 1;
            if (startSearch < 0)
            {
                startSearch = 0;
            }

            int count = start - startSearch + 1;
            if (count > lines.Count)
            {
                count = lines.Count;
            }

            return deLogger.Parse(OnLinesParsedPrevSearch, OnPrevSearchLineParsed,
                lines, count, filePath, startSearch);
        }

        private bool OnPrevSearchLineParsed(ReaderRecordLine line, int offset, string entry)
        {
            if (searchRegex == null)
            {
                return true;
            }

            if (startSearch > offset)
            {
                return false;
            }

            if (!searchRegex.IsMatch(entry))
            {
                return true;
            }

            // Later matches overwrite earlier ones, so the match nearest start is reported.
            lastFinded = offset;
            lastFindedLine = line;
            return true;
        }
        
        private void OnLinesParsedPrevSearch(ResultParse result)
        {
            // With no match and entries left below, the block ending at startSearch is searched
            // next, so 151 leads to 52 to 151.
            if (lastFinded < 0 && startSearch > 0)
            {
                PrevSearch(startSearch, filePath);
                return;
            }
            
            if (onResult != null)
            {
                onResult(lastFinded, lastFindedLine);
            }
        }

        /// <summary>
        /// A negative start becomes 0, and a start past the last entry returns false. Start 950 of
        /// 1000 entries scans 50.
        /// </summary>
        public bool NextSearch(int start, string filePath)
        {
            if (searchRegex == null)
            {
                return false;
            }
            
            if (start < 0)
            {
                start = 0;
            }

            this.filePath = filePath;

            lastFinded = -1;
            lastFindedLine = null;

            countSearch = deLogger.GetCountEntries(filePath);
            if (start > countSearch - 1)
            {
                return false;
            }

            int count = start + lines.Count <= countSearch ? lines.Count : countSearch - start;
            return deLogger.Parse(OnLinesParsedNextSearch, OnNextSearchLineParsed,
                lines, count, filePath, start);
        }

        private bool OnNextSearchLineParsed(ReaderRecordLine line, int offset, string entry)
        {
            if (searchRegex == null)
            {
                return true;
            }

            if (!searchRegex.IsMatch(entry))
            {
                return true;
            }

            lastFinded = offset;
            lastFindedLine = line;
            // Keeps the first match; the false return asks Parse to stop there.
            return false;
        }

        private void OnLinesParsedNextSearch(ResultParse result)
        {
            // The entry after this block, where the next block starts.
            int next = result.offset + result.count;
            if (lastFinded < 0 && next < countSearch)
            {
                NextSearch(next, filePath);
                return;
            }

            if (onResult != null)
            {
                onResult(lastFinded, lastFindedLine);
            }
        }
    }
}
