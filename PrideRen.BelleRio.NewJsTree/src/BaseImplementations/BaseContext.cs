/*
 * Keeps the state that tree methods read and change while they are evaluated: a current Object,
 * the first non-null Object ever set (Initial), an Activator, and named double variables.
 * PushNewContext saves the current Object and Activator on a stack before swapping in new ones.
 * PopContext restores the last saved pair, so every pop needs an earlier push. Clone builds its
 * copy through CreateNewContext and gives the copy its own variable and member collections.
 */
namespace PrideRen.BelleRio.NewJsTree.BaseImplementations
{
	using System;
	using System.Collections.Generic;
	using Logging;


	public class BaseContext : IContext
	{
		private Object _object;


		/// <summary>
		/// Хистори Contexts-а.
		/// (Действия контроллеров, изменяющих Object)
		/// </summary>
		private Stack<HistoryItem> _history = new Stack<HistoryItem>(2);


		/// <summary>
		/// Хранилище переменных.
		/// </summary>
		private Dictionary<string, double> _variables = new Dictionary<string, double>();


		public BaseContext()
		{
			// do nothing
		}


		public BaseContext(object initialObject)
			: this()
		{
			Object = initialObject;
		}


		public object Object
		{
			get
			{
				return _object;
			}

			// Initial is assigned whenever it is still null, so the first non-null value stays as
			// Initial; later assignments change only the current Object.
			set
			{
				if (Initial == null)
				{
					Initial = value;
				}
				_object = value;
			}
		}


		public object Initial
		{
			get;
			set;
		}


		public object Activator
		{
			get;
			set;
		}


		public double Time
		{
			get;
			set;
		}


		public string Error
		{
			get;
			set;
		}


		public IContentProvider Content
		{
			get;
			set;
		}


		public List<object> Members
		{
			get;
			set;
		}


		public IJsTreeLog Log
		{
			get;
			set;
		}


		public double GetVar(string varName)
		{
			double result;
			if (!_variables.TryGetValue(varName, out result))
			{
				result = 0;
			}
			return result;
		}


		public double SetVar(string varName, double value)
		{
			_variables[varName] = value;
			return value;
		}


		/// <summary>
		/// A missing name starts from 0: on an empty map AddVar("hp", 3) stores and returns 3, and
		/// a second call returns 6.
		/// </summary>
		public double AddVar(string varName, double value)
		{
			double result;
			if (!_variables.TryGetValue(varName, out result))
			{
				result = 0;
			}
			double newResult = result + value;
			_variables[varName] = newResult;
			return newResult;
		}


		public void ClearVars()
		{
			_variables.Clear();
		}


		public void PushNewContext(object newObject, object newActivator)
		{
			_history.Push(new HistoryItem(Object, Activator));

			// A null argument keeps the current value, so PushNewContext(null, a) changes only the
			// Activator, yet it still pushes a history entry that a PopContext must consume.
			object nextObject = newObject ?? Object;
			object nextActivator = newActivator ?? Activator;

			Object = nextObject;
			Activator = nextActivator;
		}


		public void PopContext()
		{
			if (_history.Count == 0)
			{
				throw new InvalidOperationException("To be able to pop context, you should push some new context first");
			}

			HistoryItem savedItem = _history.Pop();

			Object = savedItem.SavedObject;
			Activator = savedItem.SavedActivator;
		}


		public virtual IContext Clone()
		{
			// The copy starts from the current Object, which, when not null, also becomes its
			// Initial; Time and the push history are not copied.
			BaseContext newContext = CreateNewContext() as BaseContext;
			newContext.Activator = Activator;
			newContext.Error = Error;
			newContext.Content = Content;
			newContext.Log = Log;

			if (Members != null)
			{
				newContext.Members = new List<object>(Members.Count);
				for (int i = 0; i < Members.Count; i++)
				{
					newContext.Members.Add(Members[i]);
				}
			}

			newContext._variables = new Dictionary<string, double>(_variables.Count);
			foreach (var kv in _variables)
			{
				newContext._variables[kv.Key] = kv.Value;
			}

			return newContext;
		}


		protected virtual IContext CreateNewContext()
		{
			return new BaseContext(Object);
		}
	}
}
