namespace PrideRen.BelleRio.NewJsTree.Conditions
{
	using StreamSerialization.TreeNodeContainer;
	using System;


	/// <summary>
	/// Этот класс служит для того, 
	/// чтобы оборачивать произвольный метод, 
	/// результат которого трактуется как условие
	/// </summary>
	internal class GenericCondition : JsCondition
	{
		/// <summary>
		/// Wraps any node whose untyped result is a bool so that it can be used where a condition
		/// is expected.
		/// </summary>
		private JsMethod _genericMethod;


		public GenericCondition(JsMethod jsMethod)
		{
			_genericMethod = jsMethod;
		}


		public override bool Invoke(IContext context)
		{
			// The cast throws if the wrapped node returns anything but a bool.
			return (bool)_genericMethod.BlindInvoke(context);
		}


		/// <summary>
		/// No arguments of its own; the wrapped method is supplied through the constructor.
		/// </summary>
		public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
		{
		}
	}
}
