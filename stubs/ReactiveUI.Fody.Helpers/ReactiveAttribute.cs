// Stand-in for ReactiveUI.Fody's [Reactive] attribute: stubs/ReactiveUI.Fody (the weaver) makes such a property's setter notify.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
