/*
 * Exposes a value of class type T as dictionary or list, with flags and an id.
 */
using System.Collections.Generic;

namespace PrideRen
{
	public interface ILuasrvModelContainer<T> where T : class {
		Dictionary<string,T> DictionaryValue { get; }
		List<T> ListValue { get; }
		bool IsCollection { get; }
		bool HasRealValue { get; }
		string GetId { get; }
	}
}
