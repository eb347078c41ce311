/*
 * Tests whether one value matches any entry of a parsed value list within JsMath.EpsilonD. The
 * checked value is evaluated once. List entries are evaluated in order until the first match, so
 * later entries never run. An empty list gives false.
 */
namespace PrideRen.BelleRio.NewJsTree.Conditions
{
	using Service;
	using StreamSerialization.TreeNodeContainer;
	using System;
	using Values;


	/// <summary>
	/// Проверка попадания в набор
	/// </summary>
	internal class SetCondition : JsCondition
	{
		private JsValue _checkingValue;
		private JsValue[] _valuesSet;



		public SetCondition()
		{
			// No code
		}



		public override bool Invoke(IContext context)
		{
			bool result = false;

			double checkValue = _checkingValue.Invoke(context);

			for (int i = 0; i < _valuesSet.Length; i++)
			{
				result = result || JsMath.ApproximatelyEqual(_valuesSet[i].Invoke(context), checkValue, JsMath.EpsilonD);

				if (result)
				{
					break;
				}
			}

			return result;
		}


		public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
		{
			_checkingValue = JsValue.ToValue(parser(args.ListValue[0]));
			// The second argument is a list node; each element is parsed and converted with
			// JsValue.ToValue into one entry of the set.
			_valuesSet = JsTools.ParseArray<JsValue>(args.ListValue[1], parser, JsValue.ToValue);
		}
	}
}
