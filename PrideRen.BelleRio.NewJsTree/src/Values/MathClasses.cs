/*
 * Numeric expression nodes for the tree evaluator. Each JsValue subclass is set up once by
 * ParseArguments, which reads its child nodes from args.ListValue and turns them into JsValue
 * children through the supplied parser and ToValue. Invoke then computes a double against an
 * IContext, recursively invoking those children. State shared between nodes lives in the context:
 * named variables through GetVar, SetVar and AddVar, and the Time property. ParseArguments must
 * run before Invoke, otherwise the child fields are still null and Invoke throws a
 * NullReferenceException.
 */
using System;
using PrideRen.BelleRio.NewJsTree.Conditions;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Values
{
    #region bitwise

    /// <summary>
    /// a (exclusive or) b
    /// </summary>
    internal class BitwiseXorValue : JsValue
    {
        private JsValue _firstArg;
        private JsValue _secondArg;

        /// <summary>
        /// Both operands are truncated toward zero by the int cast before the XOR, so fractions are
        /// dropped: 5.7 and 3 become 5 ^ 3 = 6.
        /// </summary>
        public override double Invoke(IContext context)
        {
            return (int) _firstArg.Invoke(context) ^ (int) _secondArg.Invoke(context);
        }

        /// <summary>
        /// Expects at least two child nodes. ListValue[0] becomes the left operand and ListValue[1]
        /// the right; any further nodes are ignored.
        /// </summary>
        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _firstArg = ToValue(parser(args.ListValue[0]));
            _secondArg = ToValue(parser(args.ListValue[1]));
        }
    }

    /// <summary>
    /// a or b
    /// </summary>
    internal class BitwiseOrValue : JsValue
    {
        private JsValue _firstArg;
        private JsValue _secondArg;

        public override double Invoke(IContext context)
        {
            // The int casts truncate first, so 6.9 | 1.2 becomes 6 | 1 = 7.
            return (int) _firstArg.Invoke(context) | (int) _secondArg.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _firstArg = ToValue(parser(args.ListValue[0]));
            _secondArg = ToValue(parser(args.ListValue[1]));
        }
    }

    /// <summary>
    /// (a and b)
    /// </summary>
    internal class BitwiseAndValue : JsValue
    {
        private JsValue _firstArg;
        private JsValue _secondArg;

        public override double Invoke(IContext context)
        {
            // Truncation toward zero applies to negatives too: -2.5 becomes -2, and 6 & -2 = 6.
            return (int) _firstArg.Invoke(context) & (int) _secondArg.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _firstArg = ToValue(parser(args.ListValue[0]));
            _secondArg = ToValue(parser(args.ListValue[1]));
        }
    }

    /// <summary>
    /// (not a)
    /// </summary>
    internal class BitwiseNotValue : JsValue
    {
        private JsValue _numberToInvert;

        public override double Invoke(IContext context)
        {
            // The cast truncates before the complement, so 5.9 becomes 5 and ~5 = -6.
            return ~(int) _numberToInvert.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _numberToInvert = ToValue(parser(args.ListValue[0]));
        }
    }
    #endregion

    #region generic
    /// <summary>
    /// Wraps an arbitrary JsMethod so it can sit where a JsValue is expected. Its type is the one
    /// ToValue passes to Cast.
    /// </summary>
    internal class GenericValue : JsValue
    {
        private JsMethod _genericMethod;

        public GenericValue(JsMethod jsMethod)
        {
            _genericMethod = jsMethod;
        }

        public override double Invoke(IContext context)
        {
            // The result of BlindInvoke is cast to double; a result of another runtime type makes
            // this cast throw.
            return (double)_genericMethod.BlindInvoke(context);
        }

        /// <summary>
        /// Takes no arguments: the wrapped method arrives through the constructor, not through
        /// parsing.
        /// </summary>
        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser) { }
    }
    #endregion

    #region arr
    /// <summary>
    /// Returns the largest of the values
    /// </summary>
    internal class MaxArrValue : JsValue
    {
        private JsValue[] _values;

        /// <summary>
        /// An empty array yields 0 rather than double.MinValue. Otherwise the fold starts at the
        /// most negative finite double, so an all-negative list still works: [-3, -7] gives -3.
        /// </summary>
        public override double Invoke(IContext context)
        {
            double result = 0;
            if (_values.Length > 0)
            {
                result = double.MinValue;
                for (int i = 0; i < _values.Length; i++)
                {
                    result = Math.Max(_values[i].Invoke(context), result);
                }
            }

            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            // All elements come from the single array node at ListValue[0]. JsTools.ParseArray
            // applies parser and ToValue to build the children.
            _values = JsTools.ParseArray(args.ListValue[0], parser, ToValue);
        }
    }

    /// <summary>
    /// Returns the smallest of the values
    /// </summary>
    internal class MinArrValue : JsValue
    {
        private JsValue[] _values;
        public override double Invoke(IContext context)
        {
            // Mirrors MaxArrValue: an empty array gives 0, otherwise the fold starts at
            // double.MaxValue, so [4, 9] gives 4.
            double result = 0;
            if (_values.Length > 0)
            {
                result = Double.MaxValue;
                for (int i = 0; i < _values.Length; i++)
                {
                    result = Math.Min(_values[i].Invoke(context), result);
                }
            }

            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _values = JsTools.ParseArray(args.ListValue[0], parser, ToValue);
        }
    }

    /// <summary>
    /// MultiplyArr v1*v2*v3
    /// </summary>
    internal class MultiplyArrValue : JsValue
    {
        private JsValue[] _values;
        public override double Invoke(IContext context)
        {
            // Starts at the multiplicative identity, so an empty array yields 1 and [2, 3, 4]
            // yields 24.
            double result = 1;
            for (int i = 0; i < _values.Length; i++)
            {
                result *= _values[i].Invoke(context);
            }

            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _values = JsTools.ParseArray(args.ListValue[0], parser, ToValue);
        }
    }

    /// <summary>
    /// AddArr v1+v2+v3
    /// </summary>
    internal class AddArrValue : JsValue
    {
        private JsValue[] _values;
        public override double Invoke(IContext context)
        {
            // Starts at 0, so an empty array yields 0 and [1.5, 2, -1] yields 2.5.
            double result = 0;
            for (int i = 0; i < _values.Length; i++)
            {
                result += _values[i].Invoke(context);
            }

            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _values = JsTools.ParseArray(args.ListValue[0], parser, ToValue);
        }
    }
    #endregion

    #region vars
    /// <summary>
    /// Adds a value to the named variable and returns the result
    /// </summary>
    internal class AddVarValue : JsValue
    {
        private string _variableName;
        private JsValue _valueToAdd;

        public override double Invoke(IContext context)
        {
            // The increment is evaluated before AddVar is called. The returned number is whatever
            // the context's AddVar returns.
            return context.AddVar(_variableName, _valueToAdd.Invoke(context));
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            // The variable name is read directly as a string from the first node, without going
            // through the parser. The amount is a full expression.
            _variableName = args.ListValue[0].StringValue;
            _valueToAdd = ToValue(parser(args.ListValue[1]));
        }
    }

    /// <summary>
    /// Returns the value of the named variable
    /// </summary>
    internal class GetVarValue : JsValue
    {
        private string _variableName;

        public override double Invoke(IContext context)
        {
            // What an unknown name yields is up to the context implementation.
            return context.GetVar(_variableName);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _variableName = args.ListValue[0].StringValue;
        }
    }

    /// <summary>
    /// Sets the named variable and returns the result
    /// </summary>
    internal class SetVarValue : JsValue
    {
        private string _variableName;
        private JsValue _valueToSet;

        public override double Invoke(IContext context)
        {
            // Like AddVarValue, the new value is evaluated first. Because SetVar is invoked on
            // every evaluation, placing this node inside other expressions changes context state
            // as a side effect.
            return context.SetVar(_variableName, _valueToSet.Invoke(context));
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _variableName = args.ListValue[0].StringValue;
            _valueToSet = ToValue(parser(args.ListValue[1]));
        }
    }
    #endregion

    #region other
    /// <summary>
    /// Takes log
    /// </summary>
    internal class LogValue : JsValue
    {
        private JsValue _originalNumberValue;

        public override double Invoke(IContext context)
        {
            // Natural logarithm: 0 gives negative infinity and a negative input gives NaN, and
            // both propagate into enclosing expressions.
            return Math.Log(_originalNumberValue.Invoke(context));
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _originalNumberValue = ToValue(parser(args.ListValue[0]));
        }
    }

    /// <summary>
    /// Rounds down floor
    /// </summary>
    internal class FloorValue : JsValue
    {
        private JsValue _firstArg;

        public override double Invoke(IContext context)
        {
            // Rounds toward negative infinity, so -1.2 gives -2 and 1.8 gives 1.
            return Math.Floor(_firstArg.Invoke(context));
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _firstArg = ToValue(parser(args.ListValue[0]));
        }
    }

    /// <summary>
    /// Returns base^power
    /// </summary>
    internal class PowerValue : JsValue
    {
        private JsValue _baseValue;
        private JsValue _powerValue;

        public override double Invoke(IContext context)
        {
            // The base is evaluated before the exponent. Math.Pow(-8, 1.0/3) is NaN, not -2.
            return Math.Pow(_baseValue.Invoke(context), _powerValue.Invoke(context));
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _baseValue = ToValue(parser(args.ListValue[0]));
            _powerValue = ToValue(parser(args.ListValue[1]));
        }
    }

    /// <summary>
    /// a % b, remainder of the division
    /// </summary>
    internal class ModuloValue : JsValue
    {
        private JsValue _firstArg;
        private JsValue _secondArg;

        public override double Invoke(IContext context)
        {
            // Floating-point remainder keeps the sign of the dividend: -7 % 3 = -1 and 7.5 % 2 =
            // 1.5. A zero divisor gives NaN.
            return _firstArg.Invoke(context) % _secondArg.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _firstArg = ToValue(parser(args.ListValue[0]));
            _secondArg = ToValue(parser(args.ListValue[1]));
        }
    }

    /// <summary>
    /// Returns a random integer between the floored borders (inclusive),
    /// or 0 when the lower border is greater than the upper one
    /// </summary>
    internal class IntRandomValue : JsValue
    {
        private JsValue _minBorderValue;
        private JsValue _maxBorderValue;

        public override double Invoke(IContext context)
        {
            double result;
            // Both borders are floored before comparing, so -1.5 becomes -2 and 4.9 becomes 4.
            int minValue = (int)Math.Floor(_minBorderValue.Invoke(context));
            int maxValue = (int)Math.Floor(_maxBorderValue.Invoke(context));
            // Reversed borders short-circuit to 0 without consulting JsRandom.
            if (minValue > maxValue)
            {
                result = 0;
            }
            else
            {
                // The upper border is passed as maxValue + 1. Borders 2.9 and 5.1 floor to 2 and
                // 5, and Next is called with 2 and 6.
                result = JsRandom.Next(minValue, maxValue + 1);
            }
            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _minBorderValue = ToValue(parser(args.ListValue[0]));
            _maxBorderValue = ToValue(parser(args.ListValue[1]));
        }
    }

    /// <summary>
    /// Returns e^n, where n = value, e - number euler
    /// </summary>
    internal class ExpValue : JsValue
    {
        private JsValue _originalNumberValue;
        public override double Invoke(IContext context)
        {
            return Math.Exp(_originalNumberValue.Invoke(context));
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _originalNumberValue = ToValue(parser(args.ListValue[0]));
        }
    }

    /// <summary>
    /// Returns time + duration
    /// </summary>
    internal class TimeValue : JsValue
    {
        private JsValue _durationValue;

        public override double Invoke(IContext context)
        {
            // Offsets the context's current Time by the evaluated duration, so Time 10 and
            // duration 2.5 give 12.5.
            return context.Time + _durationValue.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _durationValue = ToValue(parser(args.ListValue[0]));
        }
    }

    /// <summary>
    /// Returns a random number between 0 to the right border of Random (how it does in math.random)
    /// </summary>
    internal class RandomValue : JsValue
    {
        public override double Invoke(IContext context)
        {
            // Takes no arguments; the value comes from the JsRandom source on every call.
            return JsRandom.NextDouble();
        }

        /// <summary>
        /// Left empty because the node has no operands.
        /// </summary>
        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser) { }
    }

    /// <summary>
    /// Finds floor(toint + random), toint is number without it's real part
    /// </summary>
    internal class RandomRoundValue : JsValue
    {
        private JsValue _firstArg;

        public override double Invoke(IContext context)
        {
            double originalValue = _firstArg.Invoke(context);
            // The evaluated argument is handed to JsMath.RandomRound, which produces the result.
            return JsMath.RandomRound(originalValue);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _firstArg = ToValue(parser(args.ListValue[0]));
        }
    }

    /// <summary>
    /// Returns negative value -(TakeValue())
    /// </summary>
    internal class NegativeValue : JsValue
    {
        private JsValue _firstArg;

        public override double Invoke(IContext context)
        {
            // Plain sign flip: 3 gives -3, and 0 gives negative zero, which compares equal to 0.
            return -_firstArg.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _firstArg = ToValue(parser(args.ListValue[0]));
        }
    }

    /// <summary>
    /// a/b, divides 2 and 3 arg
    /// </summary>
    internal class DivideValue : JsValue
    {
        private JsValue _firstArg;
        private JsValue _secondArg;

        public override double Invoke(IContext context)
        {
            // Division by zero does not throw for doubles: 1/0 gives positive infinity and 0/0
            // gives NaN.
            return _firstArg.Invoke(context)/_secondArg.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _firstArg = ToValue(parser(args.ListValue[0]));
            _secondArg = ToValue(parser(args.ListValue[1]));
        }
    }

    /// <summary>
    /// a*b, multiples 2 and 3 arg
    /// </summary>
    internal class MultiplyValue : JsValue
    {
        private JsValue _firstArg;
        private JsValue _secondArg;

        public override double Invoke(IContext context)
        {
            // The left operand is evaluated before the right, which matters when either side
            // contains SetVarValue or AddVarValue.
            return _firstArg.Invoke(context) * _secondArg.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _firstArg = ToValue(parser(args.ListValue[0]));
            _secondArg = ToValue(parser(args.ListValue[1]));
        }
    }

    /// <summary>
    /// a-b, substracts 3 arg from 2
    /// </summary>
    internal class SubstractValue : JsValue
    {
        private JsValue _firstArg;
        private JsValue _secondArg;

        public override double Invoke(IContext context)
        {
            // Evaluation order is left then right, so with x = 1 an expression like setVar(x, 5)
            // minus getVar(x) gives 0.
            return _firstArg.Invoke(context) - _secondArg.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _firstArg = ToValue(parser(args.ListValue[0]));
            _secondArg = ToValue(parser(args.ListValue[1]));
        }
    }

    /// <summary>
    /// Returns 0
    /// Or returns Value If Condition is true
    /// </summary>
    internal class ConditionalValue : JsValue
    {
        private JsCondition _condition;
        private JsValue _value;

        public override double Invoke(IContext context)
        {
            double result = 0;
            // The value expression is evaluated only when the condition holds, so any variable
            // changes inside it happen only in that case. A false condition yields 0.
            if (_condition.Invoke(context))
            {
                result = _value.Invoke(context);
            }
            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            // The first child must be convertible by JsCondition.ToCondition and the second by
            // ToValue.
            _condition = JsCondition.ToCondition(parser(args.ListValue[0]));
            _value = ToValue(parser(args.ListValue[1]));
        }
    }

    /// <summary>
    /// a + b, adds 2 and 3 arg
    /// </summary>
    internal class AddValue : JsValue
    {
        private JsValue _firstArg;
        private JsValue _secondArg;

        public override double Invoke(IContext context)
        {
            // The left operand is invoked first, then the right, and the two results are summed.
            return _firstArg.Invoke(context) + _secondArg.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _firstArg = ToValue(parser(args.ListValue[0]));
            _secondArg = ToValue(parser(args.ListValue[1]));
        }
    }

    /// <summary>
    /// Returns constant value
    /// </summary>
    internal class ConstantValue : JsValue
    {
        private double _constant;

        public override double Invoke(IContext context)
        {
            return _constant;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            // Reads the number straight from the first node's DoubleValue without calling the
            // parser, so the operand is a literal rather than an expression.
            _constant = args.ListValue[0].DoubleValue;
        }
    }
    #endregion

    /// <summary>
    /// Base class for all number values - from constants to 
    /// complicated complex things like sine and adds and limiters
    /// </summary>
    public abstract class JsValue : JsMethod<double>
    {
        protected JsValue() { }

        /// <summary>
        /// Adapts a parsed JsMethod to a numeric node through Cast, passing GenericValue's type
        /// along. Every ParseArguments in this file routes its children through here.
        /// </summary>
        public static JsValue ToValue(JsMethod method)
        {
            return Cast<JsValue>(method, typeof(GenericValue));
        }
    }
}
