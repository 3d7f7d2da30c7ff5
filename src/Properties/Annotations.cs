using System;

namespace IxdaVan.Annotations
{
    /// <summary>
    /// Marks the method that raises PropertyChanged, for code analysis tools; it has no effect at
    /// run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
