namespace SmartDockDeploymentApp.Pages.OSD;

/// <summary>
/// One image file of the OSD image library, as OSDImageGalleryPopup lists it.
/// </summary>
public class GalleryItem
{
    public string Name { get; set; }

    public string FullPath { get; set; }
}
