/*
 * Builds the level filter toggles. Create lays out every entry of LoggerLevel.NameLevels, two per
 * row, from twoLevelPrefab under rows, labels and colours each one, and stores them in uiLevels in
 * iteration order. The select and clear handlers set every stored toggle.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PrideRen.LoggingModule.DorraNex
{
    public class UIDELevelsPanel : UIBehaviour
    {
        public GameObject   twoLevelPrefab;
        public RectTransform    rows;

        [HideInInspector]
        public UIDELoggerLevel[] uiLevels;

        public void Create()
        {
            var count = 0;
            UIDELoggerTwoLevel prevRow = null;
            //Static properties
            uiLevels = new UIDELoggerLevel[LoggerLevel.NameLevels.Count];
            foreach (var level in LoggerLevel.NameLevels)
            {
                // Even positions create a new row and fill its first slot; odd positions fill the
                // second slot of the row just made. With five levels this gives three rows.
                if (count % 2 == 0)
                {
                    var row = Instantiate(twoLevelPrefab, rows, false);
                    prevRow = row.transform.GetComponent<UIDELoggerTwoLevel>();
                    AddLevel(count, prevRow.level1, level.Value);
                }
                else
                {
                    AddLevel(count, prevRow.level2, level.Value);
                }
                count++;
            }

            // With an odd count, the last row's unused second slot is hidden.
            if (count % 2 != 0)
            {
                prevRow.level2.gameObject.SetActive(false);
            }

            base.Awake();
        }

        private void AddLevel(int index, UIDELoggerLevel uiLevel, LoggerLevel.Level level)
        {
            uiLevel.text.text = level.Name;
            //Item level color fix
            uiLevel.background.color = UIDELogger.ToColor(level.Color);
            // The label colour is derived from the background colour by UIDELogger.ContrastColor.
            uiLevel.text.color = UIDELogger.ContrastColor(uiLevel.background.color);
            //Assign
            uiLevel.assignedLevel = level;
            // The array index equals the position in NameLevels, so uiLevels keeps the same order.
            uiLevels[index] = uiLevel;
        }

        public void OnClickSelectAll()
        {
            foreach (var item in uiLevels)
            {
                item.toggle.isOn = true;
            }
        }

        public void OnClickClearAll()
        {
            foreach (var item in uiLevels)
            {
                item.toggle.isOn = false;
            }
        }
    }
}
