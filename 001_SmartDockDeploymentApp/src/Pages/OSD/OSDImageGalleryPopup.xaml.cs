using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SmartDockDeploymentApp.Utils;
using RestfulAPI_SimDatabase;

namespace SmartDockDeploymentApp.Pages.OSD
{
    public partial class OSDImageGalleryPopup : Popup
    {
        private string initialImageName;
        private ObservableCollection<GalleryItem> items = new();
        private GalleryItem selectedItem;

        /// <summary>
        /// A null or blank initialImageName skips preselection.
        /// </summary>
        public OSDImageGalleryPopup(string initialImageName = null)
        {
            InitializeComponent();
            this.initialImageName = initialImageName;
            GalleryList.ItemsSource = items;

            LoadImages();

            this.Opened += async (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(this.initialImageName))
                {
                    // Delay slightly to allow UI cycle to bind data
                    await Task.Delay(500); 
                    
                    // The preselected name is matched ignoring case, so "Logo.PNG" finds
                    // "logo.png". If nothing matches, the popup opens with nothing selected.
                    var target = items.FirstOrDefault(i => i.Name.Equals(this.initialImageName, StringComparison.OrdinalIgnoreCase));
                    if (target != null)
                    {
                        MainThread.BeginInvokeOnMainThread(() => {
                            // Setting SelectedItem can also raise OnSelectionChanged. The direct
                            // UpdateSelectionState call makes sure the preview and buttons reflect
                            // the target either way.
                            GalleryList.SelectedItem = target;
                            UpdateSelectionState(target);
                            
                            try 
                            {
                                GalleryList.ScrollTo(target, position: Microsoft.Maui.Controls.ScrollToPosition.Center, animate: false);
                            }
                            catch 
                            {
                                // ignore scroll errors
                            }
                        });
                    }
                }
            };
        }

        private void OnImageDoubleTapped(object sender, EventArgs e)
        {
            // A double tap selects the tapped item and closes the popup with its name, without
            // touching GalleryList.SelectedItem.
            if (sender is BindableObject bindable && bindable.BindingContext is GalleryItem item)
            {
                // Simulate selection first
                UpdateSelectionState(item);
                // Then close with the selected item
                OnSelectClicked(this, EventArgs.Empty);
            }
        }

        private string GetOSDImagesPath()
        {
            // The folder is created on demand, so callers always get an existing path.
            string osdImagesFolder = Path.Combine(SimulationDatabase.DB_BaseFolder_Path, "ServerData", "OSDImages");
            if (!Directory.Exists(osdImagesFolder))
            {
                Directory.CreateDirectory(osdImagesFolder);
            }
            return osdImagesFolder;
        }

        private void LoadImages()
        {
            try
            {
                // Clearing first keeps a reload from duplicating entries. Every file in the folder
                // is listed, whatever its extension. If an exception occurs, the list keeps
                // whatever was added before it.
                items.Clear();
                var dbFolder = GetOSDImagesPath();
                if (!Directory.Exists(dbFolder)) return;

                foreach (var file in Directory.GetFiles(dbFolder))
                {
                    items.Add(new GalleryItem { Name = Path.GetFileName(file), FullPath = file });
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = e.CurrentSelection.FirstOrDefault() as GalleryItem;
            UpdateSelectionState(selected);
        }

        private void UpdateSelectionState(GalleryItem item)
        {
            selectedItem = item;
            if (selectedItem != null)
            {
                ImgPreview.Source = selectedItem.FullPath;
                LblFileName.Text = selectedItem.Name;
                BtnSelect.IsEnabled = true;
                BtnDelete.IsEnabled = true;
            }
            else
            {
                ImgPreview.Source = null;
                LblFileName.Text = "";
                BtnSelect.IsEnabled = false;
                BtnDelete.IsEnabled = false;
            }
        }

        private async void OnUploadClicked(object sender, EventArgs e)
        {
            var result = await CrossPlatformFilePicker.PickFileAsync(new PickOptions
            {
                PickerTitle = "Upload Image to Database",
                FileTypes = FilePickerFileType.Images
            });

            if (result != null)
            {
                try
                {
                    var dbFolder = GetOSDImagesPath();
                    var fileName = Path.GetFileName(result.FullPath);
                    var destPath = Path.Combine(dbFolder, fileName);
                    // An upload whose file name is already stored overwrites that file instead of
                    // adding a second entry.
                    File.Copy(result.FullPath, destPath, true);

                    LoadImages();
                    
                    // This uses an exact, case-sensitive name match against the reloaded list.
                    var newItem = items.FirstOrDefault(i => i.Name == fileName);
                    if (newItem != null)
                    {
                        GalleryList.SelectedItem = newItem;
                        UpdateSelectionState(newItem);
                        GalleryList.ScrollTo(newItem, position: Microsoft.Maui.Controls.ScrollToPosition.MakeVisible, animate: false);
                    }
                }
                catch (Exception ex)
                {
                    // Without a current Shell page, the error is not shown.
                    if (Shell.Current?.CurrentPage != null)
                        await Shell.Current.CurrentPage.DisplayAlert("Error", "Upload failed: " + ex.Message, "OK");
                }
            }
        }

        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            if (selectedItem == null) return;

            bool confirm = false;
            // Without a main page, confirm stays false and nothing is deleted.
            if (Microsoft.Maui.Controls.Application.Current?.MainPage != null)
            {
                confirm = await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(
                    "Delete Image", 
                    $"Are you sure you want to permanently delete '{selectedItem.Name}' from the database?", 
                    "Delete", 
                    "Cancel");
            }
            
            if (confirm)
            {
                try
                {
                    if (File.Exists(selectedItem.FullPath))
                    {
                        File.Delete(selectedItem.FullPath);
                    }
                    LoadImages();
                    // LoadImages builds new GalleryItem objects, so the old selection no longer
                    // belongs to the list. Clearing it empties the preview and disables Select and
                    // Delete.
                    UpdateSelectionState(null);
                }
                catch (Exception ex)
                {
                    if (Shell.Current?.CurrentPage != null)
                        await Shell.Current.CurrentPage.DisplayAlert("Error", "Delete failed: " + ex.Message, "OK");
                }
            }
        }

        private void OnCancelClicked(object sender, EventArgs e)
        {
            Close(null);
        }

        private void OnSelectClicked(object sender, EventArgs e)
        {
            // This returns only the file name, not the full path, and null when nothing is
            // selected. Cancel also returns null.
            Close(selectedItem?.Name);
        }
    }
}
