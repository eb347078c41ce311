using System;
using PrideRen.EventModel;
using PrideRen.NetModule.StreamSocket;

namespace PrideRen.NetModule.StreamLuasrv
{
	/// <summary>
    /// Событие, сигнализирующее об установке соединения.
	/// Публикатор: StreamLuasrv.
	/// </summary>
	public class StreamLuasrvConnected : CompositeEvent 
    { 
        /// <summary>
        /// These events carry no payload; subscribers learn only that the state changed.
        /// </summary>
        public StreamLuasrvConnected() : base() { }
    }

    /// <summary>
    /// Событие, сигнализирующее о начале установки соединения.
	/// Публикатор: StreamLuasrv.
	/// </summary>
    public class StreamLuasrvConnecting : CompositeEvent 
    { 
        public StreamLuasrvConnecting() : base() { }
    }

    /// <summary>
    /// Событие, сигнализирующее о закрытии соединения.
	/// Публикатор: StreamLuasrv.
	/// </summary>
    public class StreamLuasrvDisconnected : CompositeEvent 
    { 
        public StreamLuasrvDisconnected() : base() { }
    }

    /// <summary>
    /// Событие, сигнализирующее о начале закрытии соединения.
	/// Публикатор: StreamLuasrv.
	/// </summary>
    public class StreamLuasrvDisconnecting : CompositeEvent 
    { 
        public StreamLuasrvDisconnecting() : base() { }
    }

    /// <summary>
    /// Событие, сигнализирующее об ошибке сокета.
	/// Публикатор: StreamLuasrv.
	/// </summary>
    public class StreamLuasrvError : CompositeEvent<Exception> 
    { 
        /// <summary>
        /// The payload is the socket exception; the SocketError code is not passed on.
        /// </summary>
        public StreamLuasrvError() : base() { }
    }

    /// <summary>
    /// Событие, сигнализирующее о необходимости статистики сокета.
	/// Публикатор: StreamLuasrv.
	/// </summary>
    public class StreamLuasrvMetrics : CompositeEvent<StreamLuasrvMetricsArgs>
    {
        /// <summary>
        /// One args object is reused for every publish, so subscribers that keep it see it
        /// overwritten later.
        /// </summary>
        public StreamLuasrvMetrics() : base() { }
    }

    /// <summary>
    /// Событие, сигнализирующее о необходимости запроса ping.
	/// Публикатор: StreamLuasrv.
	/// </summary>
    public class StreamLuasrvPing : CompositeEvent<StreamCommand>
    {
        /// <summary>
        /// The payload is the ping command about to be sent.
        /// </summary>
        public StreamLuasrvPing() : base() { }
    }
}
