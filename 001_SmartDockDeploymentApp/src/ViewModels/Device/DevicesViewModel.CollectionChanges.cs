using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Maui.Controls;
using Realms;
using SmartDockShared;
using SmartDockShared.Models;

namespace SmartDockDeploymentApp.ViewModels.Device;

public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
{
    public static bool BindProccessDone = false;
    public static List<string> BindDeviceUUIDs = new List<string>();

    private static readonly SemaphoreSlim _snmpSemaphore = new SemaphoreSlim(1, 1);

    async void PagingLabel1_Tapped()
    {
        await OnShowPopupAsync();

    }
    async void PagingLabel2_Tapped()
    {
        await OnShowPopupBatchAsync();
    }

    async void PagingLabel3_Tapped()
    {
        await SerchDockAsync();
    }

    /// <summary>
    /// 検索の進捗 (前半)
    /// </summary>
    void SetSearchProgress(int num)
    {
        // First half of the bar, 0 to 0.5: 3 of 6 docks searched gives 0.25. With no discovered
        // docks it stays 0, avoiding division by zero.
        topProgressWriteRatio = SmartDockSDK.Discovereds.Length == 0
            ? 0d
            : (double)num / SmartDockSDK.Discovereds.Length * 0.5;
    }

    /// <summary>
    /// 検索の進捗 (後半)
    /// </summary>
    void SetRegisterProgress(int num)
    {
        // Second half, 0.5 to 1: 3 of 6 registered gives 0.75. With no discovered docks it reports
        // 1.
        topProgressWriteRatio = SmartDockSDK.Discovereds.Length == 0
            ? 1d
            : 0.5 + (double)num / SmartDockSDK.Discovereds.Length * 0.5;
    }

    /// <summary>
    /// デバイスコレクションの変更を反映する。
    /// </summary>
    void DevicesCollectionChanged(IRealmCollection<Dock> sender, ChangeSet e)
    {
        // A null change set or an empty collection rebuilds the whole list.
        if (e is null || !sender.Any())
        {
            Devices.Clear();
            Devices.AddRange(sender);
        }
        else
        {
            foreach (var index in e.DeletedIndices.OrderByDescending(i => i))
            {
                Devices.RemoveAt(index);
            }
            foreach (var index in e.InsertedIndices)
            {
                Devices.Insert(index, sender[index]);
            }
            foreach (var index in e.ModifiedIndices)
            {
                var device = sender[index];
                if (Devices is null)
                    return;
                if (index >= Devices.Count)
                    return;
                Devices.RemoveAt(index);
                Devices.Insert(index, device);
            }
        }
        // Reapply the filter after every change.
        ApplyFilter();
    }
}
