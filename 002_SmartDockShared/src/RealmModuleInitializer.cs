using Realms;
using Realms.Schema;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

// ReSharper disable once CheckNamespace
[GeneratedCode("Realm.Fody", "12.2.0.0")]
internal class RealmModuleInitializer
{
    [Preserve]
    public static void Initialize()
    {
        RealmSchema.AddDefaultTypes(new[]
        {
            typeof(SmartDockShared.Models.Account),
            typeof(SmartDockShared.Models.Dock),
            typeof(SmartDockShared.Models.DockMAC),
            typeof(SmartDockShared.Models.DockStatus),
            typeof(SmartDockShared.Models.DockPortStatus),
            typeof(SmartDockShared.Models.Firmware),
            typeof(SmartDockShared.Models.Firmwarelet),
            typeof(SmartDockShared.Models.Group),
            typeof(SmartDockShared.Models.Location),
            typeof(SmartDockShared.Models.Server),
            typeof(SmartDockShared.Models.Site),
            typeof(SmartDockShared.Models.Uplink)
        });
    }
}
