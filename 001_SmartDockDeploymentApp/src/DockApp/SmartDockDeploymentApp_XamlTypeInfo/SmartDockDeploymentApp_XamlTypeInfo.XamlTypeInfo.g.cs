namespace DockApp.SmartDockDeploymentApp_XamlTypeInfo
{
#pragma warning disable
    using System;

    internal delegate object CreateFromStringMethod(string args);
    internal delegate object Getter(object instance);    
    internal delegate void Setter(object instance, object value);    
    internal delegate void AddToDictionary(object instance, object key, object item);    
    internal delegate void AddToCollection(object instance, object item);
    internal delegate object Activator();    
    internal delegate object BoxInstanceMethod(object instance);
#pragma warning restore
}
