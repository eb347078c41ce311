/*
 * Base for WeightGeneric's items: subclasses supply a weight for each call, while Invoke runs the
 * stored result method once WeightGeneric has picked the item.
 */
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Generic.WeightInternals
{
    public abstract class BaseWeightItemGeneric: JsGeneric
    {
        protected JsValue _weightMethod;
        protected JsMethod _resultMethod;

        internal abstract double GetWeight(IContext context);

        public override object Invoke(IContext context)
        {
            return _resultMethod.BlindInvoke(context);
        }
    }
}
