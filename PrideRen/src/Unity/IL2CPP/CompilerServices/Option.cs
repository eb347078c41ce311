/*
 * IL2CPP runtime check kinds that Il2CppSetOption can switch off per method.
 */
namespace Unity.IL2CPP.CompilerServices
{
	public enum Option
	{
		NullChecks = 1,
		ArrayBoundsChecks = 2,
		DivideByZeroChecks = 3
	}
}
