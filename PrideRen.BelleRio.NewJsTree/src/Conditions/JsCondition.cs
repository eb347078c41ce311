namespace PrideRen.BelleRio.NewJsTree.Conditions
{
    /// <summary>
    /// Base class of conditions. It has one purpose: give either <value>true</value> or <value>false</value> as a result of Invoke.
    /// It may have single or couple of arguments.
    /// Each JsCondition may have different group size. In example rand condition will need only one parameter, while Or - a list of conditions.
    /// </summary>
    public abstract class JsCondition : JsMethod<bool>
    {
        /// <summary>
        /// Static casting to condition from JsMethod.
        /// Method that does all the job, but works only when JsMethod is JsCondition.
        /// </summary>
        /// <param name="method">Parser tree node in object representation.</param>
        /// <returns>Condition of type JsMethod. If method is not valid returns <object>GenericCondition</object></returns>
        public static JsCondition ToCondition(JsMethod method)
        {
            // Any method that is not a condition falls back to a GenericCondition wrapper, so
            // callers can accept any parsed node where a condition is expected.
            return Cast<JsCondition>(method, typeof(GenericCondition));
        }


    }
}
