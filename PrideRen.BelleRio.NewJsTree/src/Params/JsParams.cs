/*
 * Base class for nodes that produce named parameters; ToParams wraps other methods in
 * GenericParams.
 */
namespace PrideRen.BelleRio.NewJsTree.Params
{
    public abstract class JsParams : JsMethod<JsParamsResult>
    {
        protected JsParams()
        {
        }

        public static JsParams ToParams(JsMethod method)
        {
            return Cast<JsParams>(method, typeof(GenericParams));
        }
    }
}
