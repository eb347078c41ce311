/*
 * Stores an IL2CPP code-generation option and its value; IOHelper and Logs put it on methods to
 * switch off null and array-bounds checks.
 */
using System;

namespace Unity.IL2CPP.CompilerServices
{
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
public class Il2CppSetOptionAttribute : Attribute
{
    public Il2CppSetOptionAttribute(Option option, object value)
    {
        this.Option = option;
        this.Value = value;
    }
    public Option Option { get; private set; }
    public object Value { get; private set; }
}
}
