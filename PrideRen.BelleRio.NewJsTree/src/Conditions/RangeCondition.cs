/*
 * Tests whether a value lies between two borders, including both borders: for 5 with borders 5 and
 * 10 the result is true. On every call, all three values are evaluated first, in the order
 * checked, min, max. If min exceeds max, or any value is NaN, the result is false.
 */
namespace PrideRen.BelleRio.NewJsTree.Conditions
{
	using StreamSerialization.TreeNodeContainer;
	using System;
	using Values;


	/// <summary>
	/// Проверка попадания значения в диапазон
	/// </summary>
	internal class RangeCondition : JsCondition
	{
		private JsValue _checkingValue;
		private JsValue _minBorderValue;
		private JsValue _maxBorderValue;


		public RangeCondition()
		{
			//No code
		}


		public override bool Invoke(IContext context)
		{
			double checkResult = _checkingValue.Invoke(context);
			double minBorderResult = _minBorderValue.Invoke(context);
			double maxBorderResult = _maxBorderValue.Invoke(context);

			return (minBorderResult <= checkResult) && (checkResult <= maxBorderResult);
		}


		public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
		{
			_checkingValue = JsValue.ToValue(parser(args.ListValue[0]));
			_minBorderValue = JsValue.ToValue(parser(args.ListValue[1]));
			_maxBorderValue = JsValue.ToValue(parser(args.ListValue[2]));
		}
	}
}
