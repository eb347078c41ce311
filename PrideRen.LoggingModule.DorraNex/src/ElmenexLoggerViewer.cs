/*
 * Builds the log viewer module: Init creates a new GameObject carrying
 * ElmenexLoggerViewerActivator and passes it the logger given to the constructor, and Dispose
 * drops the logger and destroys that object.
 */
using PrideRen.DebugTools;
using PrideRen.LoggingModule.BelbeFen;
using UnityEngine;

namespace PrideRen.LoggingModule.DorraNex
{
    public class ElmenexLoggerViewer : IModule, System.IDisposable
    {
        /// <summary>
        /// Хост дополнения, подключаемый к приложению.
        /// </summary>
        public ElmenexLoggerViewerActivator Host { get; private set; }

        private ElmenexLogger deLogger;

        /// <summary>
        /// Сформировать класс отображающий работу логгера.
        /// </summary>
        /// <param name="deLogger">Логгер из которого читаем данные.</param>
        public ElmenexLoggerViewer(ElmenexLogger deLogger)
        {
            this.deLogger = deLogger;
        }


        public bool Init()
        {
            // Without a logger, Init returns false and no host object is created.
            if (deLogger.IsNull("deLogger", typeof(ElmenexLoggerViewer)))
            {
                return false;
            }
            // Create root Object for DE.
            var deObject = new GameObject(typeof(ElmenexLoggerViewerActivator).Name);
            Host = deObject.AddComponent<ElmenexLoggerViewerActivator>();
            Host.ElmenexLogger = deLogger;
            return true;
        }

        public void Dispose()
        {
            deLogger = null;
            // The Host check lets Dispose run without a host, for example after a failed Init or a
            // second call.
            if (Host != null)
            {
                GameObject.Destroy(Host.gameObject);
                Host = null;
            }
        }
    }
}
