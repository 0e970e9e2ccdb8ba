using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DockNaviApp.Utils;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Linq;

namespace SmartDockDeploymentApp.ViewModels.Firmwareupgrade;

public partial class FWUDDetailViewModel:AuthorizedBaseViewModel,IQueryAttributable,IPageLoad
{
    [ObservableProperty]
    public Task_of_FWUG task_of_FWUG1;
    public List<FW_Upgeade_UI> FW_Upgeade_List;
    [ObservableProperty]
    public FW_Upgeade_UI selecterFW;
    public ObservableCollection<FW_Upgeade_UI> FW_Upgeade_List_ShowOnUI { get; set; }
    [ObservableProperty]
    public int? pageValueOfFWUpgrade;
    [ObservableProperty]
    public string pageLabelOfFWUpgrade;
    [ObservableProperty]
    public GridLength? show_Table_High;
    /// <summary>
    /// Rows per page. 12 devices give 3 pages, and the last page holds 2.
    /// </summary>
    const int PageSize = 5;
    public ICommand ImageTappedCommand { get; }

    /// <summary>
    /// Shows one upgrade task, its rows five to a page, starting on page 1.
    /// </summary>
    public FWUDDetailViewModel(Task_of_FWUG task)
    {
        Task_of_FWUG1 = task;
        FW_Upgeade_List = task.FW_Upgeade_UI_List;
        // Made before the page binds, because this property does not announce a new collection.
        FW_Upgeade_List_ShowOnUI = new ObservableCollection<FW_Upgeade_UI>();
        Show_Table_High = GridLength.Star;
        RefreshPageSwitcher(1);
    }

    void OnImageTapped()
    {
    }
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {

    }
    public void Load()
    {
    }
    [RelayCommand]
    public async Task SelectFWChangedAsync()
    {
    }
    public void PageSwitcherEntry()
    {
        if (FW_Upgeade_List == null) return;
        RefreshPageSwitcher(PageValueOfFWUpgrade);
    }
    void RefreshPageSwitcher(int? pageValue)
    {
        // This runs on the UI thread because it changes the bound page label and the visible
        // collection.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // A missing, zero or negative page resets to page 1 and returns without rebuilding
                // the visible rows.
                if (!pageValue.HasValue || pageValue <= 0 || FW_Upgeade_List == null) { PageValueOfFWUpgrade = 1; return; }
                // The page count comes from the task's own device list. FW_Upgeade_List only
                // decides whether a refresh happens.
                int pageCount = (int)Math.Ceiling((decimal)task_of_FWUG1.FW_Upgeade_UI_List.Count / PageSize);
                if (pageValue < 1) PageValueOfFWUpgrade = 1;
                else if (pageValue > pageCount) PageValueOfFWUpgrade = pageCount;
                else PageValueOfFWUpgrade = pageValue;
                PageLabelOfFWUpgrade = PageValueOfFWUpgrade + " / " + pageCount.ToString("0");

                var skipCount = (PageValueOfFWUpgrade.Value - 1) * PageSize;
                // The collection is created once and reused after that, so bindings see the Clear
                // and Add changes.
                if (FW_Upgeade_List_ShowOnUI == null) { FW_Upgeade_List_ShowOnUI = new ObservableCollection<FW_Upgeade_UI>(); OnPropertyChanged(nameof(FW_Upgeade_List_ShowOnUI)); }
                else FW_Upgeade_List_ShowOnUI?.Clear();
                foreach (var item in task_of_FWUG1.FW_Upgeade_UI_List.Skip(skipCount).Take(PageSize))
                {
                    FW_Upgeade_List_ShowOnUI?.Add(item);
                }
            }
            catch { }

        });

    }
    [RelayCommand]
    public void PreviousPage()
    {
        // There is no bound check here. RefreshPageSwitcher clamps the value, so Previous from
        // page 1 lands back on page 1.
        PageValueOfFWUpgrade = PageValueOfFWUpgrade - 1;
        RefreshPageSwitcher(PageValueOfFWUpgrade);

    }
    [RelayCommand]
    public void NextPage()
    {
        // Going past the last page is clamped back to the page count.
        PageValueOfFWUpgrade = PageValueOfFWUpgrade + 1;
        RefreshPageSwitcher(PageValueOfFWUpgrade);
    }

}
