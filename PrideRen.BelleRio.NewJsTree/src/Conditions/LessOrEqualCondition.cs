/*
 * Evaluates the first value and then the second, and returns whether first <= second as doubles
 * with no tolerance: 2 and 2 give true, and NaN on either side gives false.
 */
using PrideRen.BelleRio.NewJsTree.Values;

namespace PrideRen.BelleRio.NewJsTree.Conditions
{
	using StreamSerialization.TreeNodeContainer;
	using System;


	internal class LessOrEqualCondition : JsCondition
	{
		private JsValue _firstArg;
		private JsValue _secondArg;



		public LessOrEqualCondition()
		{
			// No code
		}



		public override bool Invoke(IContext context)
		{
			return _firstArg.Invoke(context) <= _secondArg.Invoke(context);
		}



		public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
		{
			_firstArg = JsValue.ToValue(parser(args.ListValue[0]));
			_secondArg = JsValue.ToValue(parser(args.ListValue[1]));
		}
	}
}
