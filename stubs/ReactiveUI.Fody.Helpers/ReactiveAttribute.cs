// Stand-in for ReactiveUI.Fody's [Reactive]: the attribute only; without Fody such properties raise no change notifications (accepted: WPF doesn't run here).
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
