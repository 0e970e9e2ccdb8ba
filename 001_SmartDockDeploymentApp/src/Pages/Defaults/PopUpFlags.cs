namespace SmartDockDeploymentApp.Pages.Defaults;

// "Is showing" flags of the device dialogs; DevicesViewModel clears them before its delete dialog.

public static class PingPopUp
{
    public static bool pingPopUp_show;
}

public static class ConfiguratorPopUp
{
    public static bool configuratorPopUp_show;
}

public static class InformationPopUp
{
    public static bool informationPopUp_show;
}

public static class TestdevicePopUp
{
    public static bool testdevicePopUp_show;
}
