using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Time = UnityEngine.Time;

namespace PrideRen.LoggingModule.DorraNex
{
	/// <summary>
	/// Скроллящий список-карусель с виртуализованным кол-вом записей.
	/// </summary>
	[PublicAPI]
	public class UIDECarousel : UIBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
	{
		/// <summary>
		/// Префаб записи лога
		/// </summary>
		public GameObject entryPrefab;
		/// <summary>
		/// Контент
		/// </summary>
		public RectTransform content;
		/// <summary>
		/// Компонент для перемотки
		/// </summary>
		public ScrollRect scrollRect;
		/// <summary>
		/// Канвас, на котором находится карусель
		/// </summary>
		public Canvas canvas;

		#region [Events]
		/// <summary>
		/// Событие для обновления записи лога
		/// </summary>
		public event Action<int, UIDELoggerEntry> onDrawUIEntry;
		/// <summary>
		/// Событие для обработки клика по записи лога
		/// </summary>
		public event Action<int, UIDELoggerEntry> onClickUIEntry;
		/// <summary>
		/// Функция, возвращающая кол-во записей
		/// </summary>
		[NotNull]
		public event Func<EntryRange, int> onCountEntry;
		#endregion

		#region [Private values]
		/// <summary>
		/// Для сокращения длины кода и для безопасности, вместо возможно длинной вызовки RectTransform
		/// </summary>
		private RectTransform rectTransform;
		/// <summary>
		/// Лист UI записей
		/// </summary>
		private List<UIDELoggerEntry> uiEntries;
		/// <summary>
		/// Высота записи
		/// </summary>
		private float uiEntryHeight;
		/// <summary>
		/// Старый сдвиг
		/// </summary>
		private float oldOffset;
		/// <summary>
		/// Старая высота окна просмотра
		/// </summary>
		private float oldViewportHeight;
		/// <summary>
		/// Старое кол-во записей
		/// </summary>
		private int oldCountEntries;
		/// <summary>
		/// Высота окна просмотра
		/// </summary>
		private float viewportHeight;
		/// <summary>
		/// Флаг необходимости обновления
		/// </summary>
		private bool needRefresh;
		/// <summary>
		/// Диапазон, который просматривается в данный момент
		/// </summary>
		private EntryRange range;
		/// <summary>
		/// Кол-во записей в окне просмотра
		/// </summary>
		private int viewportEntries;
		/// <summary>
		/// Состояние работы карусели на последней записи
		/// </summary>
		private bool lastMode;
		/// <summary>
		/// Кол-во записей, которые просматриваются, но выходят за границы
		/// </summary>
		private int expandEntries;
		/// <summary>
		/// Нужно/Не нужно сразу же доскролить до нужной позиции
		/// </summary>
		private bool needInitPosition;
		#endregion

		#region [Public API]
		/// <summary>
		/// Обновить список вручную, принудительно запускает процесс перезаписи записей лога.
		/// Только если уже идет обновления списка, будет оказан эффект.
		/// </summary>
		public void Refresh()
		{
			// The flag is only acted on in the next LateUpdate.
			needRefresh = true;
		}
		#endregion

		#region [Life cycle]
		protected override void Awake()
		{
			needRefresh = true;
			InitCache();
			// The content stays at zero height until the first entry count arrives.
			content.sizeDelta = Vector2.zero;
			range = new EntryRange();
		}
		/// <summary>
		/// Вернуть карусель в начало списка
		/// </summary>
		public void ToBegin()
		{
			scrollRect.verticalNormalizedPosition = 1;
			needRefresh = true;
		}
		/// <summary>
		/// Вернуть карусель в конец списка
		/// </summary>
		public void ToEnd()
		{
			scrollRect.verticalNormalizedPosition = 0;
			needRefresh = true;
		}
		/// <summary>
		/// Проскролл до записи с указанным индексом
		/// </summary>
		public void To(int offset)
		{
			float currentOffset = content.anchoredPosition.y;
			// The row counts as visible if it lies between the top, inclusive, and the last full
			// row slot. Otherwise it is scrolled to the top when it is above, or to the bottom
			// when it is below.
			float contentOffset = currentOffset + viewportHeight - uiEntryHeight;
			float entryContentOffset = offset * uiEntryHeight;
			if (currentOffset <= entryContentOffset && contentOffset > entryContentOffset)
			{
				return;
			}

			Vector2 newContentPosition = content.anchoredPosition;
			float delta = currentOffset - entryContentOffset;
			if (delta > 0)
			{
				newContentPosition.y = offset * uiEntryHeight;
			}
			else
			{
				newContentPosition.y = entryContentOffset - viewportHeight + uiEntryHeight;
			}
			// Keeps the position within the content height, so a row index past the end cannot
			// scroll beyond the content.
			newContentPosition.y = Mathf.Clamp(newContentPosition.y, 0, content.rect.height);
			content.anchoredPosition = newContentPosition;
		}
		/// <summary>
		/// Включить/Выключить автоскроллинг тикера логов
		/// </summary>
		public void OnLastToggle(bool isOn)
		{
			if (isOn)
			{
				// Turning follow mode on jumps to the newest entries at once.
				scrollRect.verticalNormalizedPosition = 0f;
			}
			lastMode = isOn;
			needRefresh = true;
		}
		/// <summary>
		/// Очистить поле просмотра записей, визульно очистит только записи
		/// </summary>
		public void Clear()
		{
			oldOffset = 0f;
			oldViewportHeight = 0;
			oldCountEntries = 0;
			// Reads the viewport height again, because the cache is updated only when the size
			// changes.
			OnRectTransformDimensionsChange();
			// A height below 1 makes the next LateUpdate measure the prefab again.
			uiEntryHeight = -1;
			needRefresh = true;
			needInitPosition = true;
		}
		/// <summary>
		/// Ticker
		/// </summary>
		void LateUpdate()
		{
			if (onCountEntry == null)
			{
				// 1. Игнорим, если нет визуализации записей
				return;
			}
			if (uiEntryHeight < 1)
			{
				// With a limit of 0, one row is created only to read the row height from the
				// prefab. It is then removed again, but the height is kept.
				RecreateUIEntries(0);
			}

			float offset = content.anchoredPosition.y;
			// Получаем диапазон, который должны просматривать записи
			range.minViewedEntry = Mathf.FloorToInt(offset / uiEntryHeight);
			// Clamps the index when the content is pulled above its start, for example during
			// elastic overscroll.
			range.minViewedEntry = range.minViewedEntry < 0 ? 0 : range.minViewedEntry;
			// expandEntries adds rows below the visible area, so maxViewedEntry can point past the
			// last visible row.
			range.maxViewedEntry = Mathf.FloorToInt((offset + viewportHeight) / uiEntryHeight) + expandEntries;
			range.minViewedEntry = range.minViewedEntry < 0 ? 0 : range.minViewedEntry;
			// 2. Получаем количество записей
			int countEntry = onCountEntry(range);
			// 2.1 игнорим, если нет записей
			if (countEntry < 0)
			{
				return;
			}
			// 3. Обновляем размер просмотровщика, если изменилось кол-во записей
			if (oldCountEntries != countEntry)
			{
				Vector2 sizeDelta = content.sizeDelta;
				sizeDelta.y = uiEntryHeight * countEntry;
				content.sizeDelta = sizeDelta;
				oldCountEntries = countEntry;
				needRefresh = true;
			}
			if (needInitPosition)
			{
				scrollRect.verticalNormalizedPosition = lastMode ? 0 : 1;
				needInitPosition = false;
				// Leaves the frame after setting the start position, so the range is computed from
				// the new content position on the next frame.
				return;
			}
			// 4. Проверка, изменилась ли позиция
			if (!Mathf.Approximately(viewportHeight, oldViewportHeight))
			{
				needRefresh = !Mathf.Approximately(viewportHeight, oldViewportHeight);
				viewportEntries = Mathf.FloorToInt(viewportHeight / uiEntryHeight);
				oldViewportHeight = viewportHeight;
			}
			if (!needRefresh)
			{
				// The scroll offset is checked only when no refresh is already pending.
				needRefresh = !Mathf.Approximately(oldOffset, offset);
				oldOffset = offset;
			}
			int countVisibleEntries = range.maxViewedEntry - range.minViewedEntry + 1;
			// 5. Корректировка кол-ва ui записей
			//      5.1 Если вдруг их оказалось меньше 0 - очистим ui записи, если они были до того, как диапозон стал меньше 0
			if (countVisibleEntries <= 0)
			{
				needRefresh = true;
				int countUIEntries = uiEntries.Count;
				// Removing from the end keeps the remaining indices valid for RemoveAt.
				for (int i = 0; i < countUIEntries; i++)
				{
					int last = countUIEntries - i - 1;
					Destroy(uiEntries[last].gameObject);
					uiEntries.RemoveAt(last);
				}
			}
			else
			{
				RecreateUIEntries(countVisibleEntries);
			}
			// 6. Если нужно обновление, то запускаем ui-отрисовку записей лога
			//		6.1 Корректируем индекс для перемотки в конец только тогда, когда карусель не обыграет количество записей
			if (needRefresh)
			{
				int countUIEntries = uiEntries.Count;
				// A quarter of the pool is placed above the first visible row. It is reduced so
				// the last row ends at maxViewedEntry, and it is capped at minViewedEntry so no
				// index goes below zero. Example: min 3, max 23, 20 rows gives 5, then 3+19+5=27
				// exceeds 23 by 4, so 1 row goes above.
				int expandRange = countUIEntries / 4;
				int delta = range.minViewedEntry + countUIEntries - 1 + expandRange;
				if (delta > range.maxViewedEntry)
				{
					expandRange -= delta - range.maxViewedEntry;
				}
				if (range.minViewedEntry < expandRange)
				{
					expandRange = range.minViewedEntry;
				}
				for (int i = 0; i < countUIEntries; i++)
				{
					// 6.2 Поиск записи
					var entry = uiEntries[i];
					var entryRectTransform = entry.rectTransform;
					int index = range.minViewedEntry + i - expandRange;
					// Rows hang downward from the top of the content. With height 20, index 3
					// spans from -60 to -80.
					entryRectTransform.offsetMax = new Vector2(0, -uiEntryHeight * index);
					entryRectTransform.offsetMin = new Vector2(0, -uiEntryHeight * (index + 1));
					if (onDrawUIEntry != null)
					{
						onDrawUIEntry(index, entry);
					}
				}

				if (lastMode && countUIEntries > viewportEntries)
				{
					Vector2 contPosition = content.anchoredPosition;
					// In follow mode the content is pinned so the bottom of the last pooled row
					// meets the bottom of the viewport. Example: min 10, 20 rows, height 20 and
					// viewport 200 gives 30*20-200=400.
					contPosition.y = ((range.minViewedEntry + countUIEntries) * uiEntryHeight) - viewportHeight;
					content.anchoredPosition = contPosition;
				}
				needRefresh = false;
			}
		}
		/// <summary>
		/// При изменении размеров контейнера - записать в кэш
		/// </summary>
		protected override void OnRectTransformDimensionsChange()
		{
			if (rectTransform == null)
			{
				return;
			}

			viewportHeight = rectTransform.rect.height;
		}
		#endregion

		#region [Private API]
		/// <summary>
		/// Кэшируем компоненты
		/// </summary>
		private void InitCache()
		{
			rectTransform = (RectTransform)transform;
			uiEntries = new List<UIDELoggerEntry>();
			viewportHeight = rectTransform.rect.height;
		}
		/// <summary>
		/// Пересоздание или метод для инициализации UI, когда не инициализированы ui записи для визуализации списка
		/// </summary>
		private void RecreateUIEntries(int maxCountEntries)
		{
			if (uiEntryHeight < 1)
			{
				CreateUIEntry();
			}
			// максимальное кол-во записей в окне просмотра
			int maxCountUIEntries = Mathf.FloorToInt(viewportHeight / uiEntryHeight);

			// записи окна просмотра то, что мы видим
			// расширенные записи окна просмотра записи, которые рендерим вне окна просмотра
			expandEntries = maxCountUIEntries;
			// The pool holds twice the rows that fit in the viewport, capped by the caller's
			// limit. Example: viewport 200 and height 20 give 10+10=20 rows.
			maxCountUIEntries = Mathf.Clamp(maxCountUIEntries + expandEntries, 0, maxCountEntries);
			int currentUIEntriesCount = uiEntries.Count;
			if (maxCountUIEntries == currentUIEntriesCount)
			{
				return;
			}
			// На случай, когда размер окна просмотра уменьшился - удалим записи
			if (currentUIEntriesCount > maxCountUIEntries)
			{
				int difference = currentUIEntriesCount - maxCountUIEntries;
				for (int i = 0; i < difference; i++)
				{
					int last = currentUIEntriesCount - i - 1;
					Destroy(uiEntries[last].gameObject);
					uiEntries.RemoveAt(last);
				}
			}
			// На случай, когда размер окна просмотра увеличился - добавим записи
			else
			{
				int difference = maxCountUIEntries - currentUIEntriesCount;
				for (int i = 0; i < difference; i++)
				{
					CreateUIEntry();
				}
			}
		}
		/// <summary>
		/// Инициализация ui записей
		/// </summary>
		private void CreateUIEntry()
		{
			GameObject entryGo = Instantiate(entryPrefab, content, false);
			var entryComponent = entryGo.transform.GetComponent<UIDELoggerEntry>();
			if (uiEntryHeight < 1)
			{
				uiEntryHeight = entryComponent.rectTransform.sizeDelta.y;
			}
			uiEntries.Add(entryComponent);
		}
		#endregion

		#region [Event callbacks]
		public void OnPointerClick(PointerEventData eventData)
		{
			if (uiEntryHeight < 1)
			{
				return;
			}
			Vector2 localPos;
			bool isRectTransformHit = RectTransformUtility.ScreenPointToLocalPointInRectangle(GetComponent<RectTransform>(), eventData.position, eventData.pressEventCamera, out localPos);
			if (!isRectTransformHit)
			{
				return;
			}
			int minEntry;
			// The click is mapped to a data index from the scroll offset and the local click
			// height. The pool slot is that index minus the index of the pool's first row, which
			// may be placed above the first visible row; rows hang from the content's top.
			minEntry = uiEntries.Count == 0 ? 0 : Mathf.RoundToInt(-uiEntries[0].rectTransform.offsetMax.y / uiEntryHeight);
			if (minEntry < 0)
			{
				minEntry = 0; 
			}
				
			int maxEntry;
			maxEntry = Mathf.FloorToInt((Mathf.Abs(localPos.y) + content.anchoredPosition.y) / uiEntryHeight);
			if (maxEntry < 0)
			{
				maxEntry = 0;
			}
				
			int uiEntry = maxEntry - minEntry;
			if (uiEntry < 0)
			{
				uiEntry = 0;
			}
			if (onClickUIEntry != null)
			{
				if (uiEntry < uiEntries.Count)
				{
					// The handler gets the data index and the pooled row in that slot. Nothing is
					// sent if the slot is outside the pool.
					onClickUIEntry(maxEntry, uiEntries[uiEntry]);
				}
			}
		}

		public void OnPointerDown(PointerEventData eventData)
		{
		}

		public void OnPointerUp(PointerEventData eventData)
		{
		}
		#endregion

		/// <summary>
		/// Диапазон записей, которые визуализируются в данный момент
		/// </summary>
		public class EntryRange
		{
			/// <summary>
			/// Индекс самой нижней видимой записи
			/// </summary>
			public int minViewedEntry;
			/// <summary>
			/// Индекс самой верхней видимой записи
			/// </summary>
			public int maxViewedEntry;
			/// <summary>
			/// Индекс записи, с которой начинается отображения
			/// </summary>
			public int startEntry;
			/// <summary>
			/// Индекс записи, на которой закнчивается отображения
			/// </summary>
			public int endEntry;
		}
	}
}
