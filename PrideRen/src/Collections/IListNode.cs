/*
 * Singly linked node contract; covariant T lets IListNode<Derived> stand for IListNode<Base>.
 */
namespace PrideRen.Collections
{
	public interface IListNode<out T>
	{
		T Next { get; }
	}
}
