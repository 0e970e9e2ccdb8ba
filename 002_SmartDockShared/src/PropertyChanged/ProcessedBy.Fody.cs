using System;
using System.CodeDom.Compiler;

// ReSharper disable once CheckNamespace
namespace PropertyChanged
{
    [GeneratedCode("Fody", "6.8.1.0")]
    internal sealed class DoNotNotifyAttribute : Attribute
    {
    }
}
