using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using RestfulAPI_SimDatabase;
using RestfulAPI_Server.Utils;
using SmartDockDeploymentApp.Pages.Gen2;

namespace SmartDockDeploymentApp.Utils;

/// <summary>
/// Holds the app PIN setting. It is stored as JSON that is encrypted and Base64-encoded at
/// SimulationDatabase.PinCheckPath. Only Enable and PinCode are written, because the static members
/// are JsonIgnore.
/// </summary>
public class PinCheck
{
    /// <summary>
    /// The instance loaded from the file or newly built. HasPinProcess dereferences it without a
    /// null check, so it must be set before that runs.
    /// </summary>
    [JsonIgnore]
    public static PinCheck? PinCheck1;
    [JsonIgnore]
    public static bool ForcePinCheck;
    [JsonIgnore]
    public static bool PindToConnectCheck;
    [JsonIgnore]
    static private string? APPPinString;
    [JsonIgnore]
    static private string? PleaseEnterYourPINString;
    [JsonIgnore]
    static private string? OKString;
    [JsonIgnore]
    static private string? ExitTheApplicationString;
    [JsonIgnore]
    static private string? IncorrectString;
    [JsonIgnore]
    static private string? AttemptsRemainingString;
    [JsonIgnore]
    static private string? PINEntryFailedString;
    [JsonIgnore]
    static private string? APPPINSetupString;
    [JsonIgnore]
    static private string? FirstLoginString;
    [JsonIgnore]
    static private string? FirstLoginString2;
    [JsonIgnore]
    static private string? SetString;
    [JsonIgnore]
    static private string? AtLeast6CharString;
    [JsonIgnore]
    static private string? SetPinDontMatchString;
    [JsonIgnore]
    static private string? ReEnterString;

    /// <summary>
    /// 是否啟用密碼檢查，False: 不啟用, True: 啟用
    /// </summary>
    public bool Enable { get; set; }
    /// <summary>
    /// 密碼: 6~12字元
    /// </summary>
    public string PinCode { get; set; } = "";

    public PinCheck()
    {
        PinCode = "";
    }

    static private void PinEntryPageLanguageInitial()
    {
        APPPinString = App.LocManager["PinEntryPage_APPPin"];
        PleaseEnterYourPINString = App.LocManager["PinEntryPage_PleaseEnterYourPINString"];
        OKString = App.LocManager["WelcomPage_OK"];
        ExitTheApplicationString = App.LocManager["PinEntryPage_ExitTheApplication"];
        IncorrectString = App.LocManager["PinEntryPage_Incorrect"];
        AttemptsRemainingString = App.LocManager["PinEntryPage_AttemptsRemaining"];
        PINEntryFailedString = App.LocManager["PinEntryPage_PINEntryFailed"];
        APPPINSetupString = App.LocManager["PinEntryPage_APPPINSetup"];
        FirstLoginString = App.LocManager["PinEntryPage_FirstLogin"];
        FirstLoginString2 = App.LocManager["PinEntryPage_FirstLogin2"];
        SetString = App.LocManager["PinEntryPage_Set"];
        AtLeast6CharString = App.LocManager["PinEntryPage_AtLeast6Char"];
        SetPinDontMatchString = App.LocManager["PinEntryPage_SetPinDontMatch"];
        ReEnterString = App.LocManager["PinEntryPage_ReEnter"];
    }

    /// <summary>
    /// Returns (true, "") when the user may proceed, (false, null) when the user quits or runs out
    /// of tries, and (false, message) when saving a new PIN throws. A missing file, a file that
    /// fails to decode, decrypt or deserialize, or an empty PinCode all count as having no PIN.
    /// </summary>
    static public async Task<(bool, string?)> PinCheckProcess()
    {
        bool hasPin = false;
        if (!File.Exists(SimulationDatabase.PinCheckPath))
        {
            hasPin = false;
        }
        else
        {
            try
            { 
                // Reads Base64, decodes, decrypts, then deserializes. A failure at any step is
                // caught below and treated as no PIN.
                PinCheck1 = JsonConvert.DeserializeObject<PinCheck>(AES_ECB_Manager.Decrypt(Convert.FromBase64String(File.ReadAllText(SimulationDatabase.PinCheckPath)), AES_ECB_Manager.TheKey));
                if (PinCheck1 == null)
                {
                    hasPin = false;
                }
                else
                {
                    if ((PinCheck1.PinCode == null) || (string.IsNullOrEmpty(PinCheck1.PinCode)))
                    {
                        hasPin = false;
                    }
                    else
                    {
                        hasPin = true;
                    }
                }
            }
            catch (Exception )
            {
                hasPin = false;
            }
        }

        // Must run before either branch, because both pass these strings to popups with
        // null-forgiving operators.
        PinEntryPageLanguageInitial();

        /// 是否已經有密碼紀錄檔
        if (hasPin)
        {
            return await HasPinProcess();
        }
        return await HasNotPinProcess();
    }

    static private async Task<(bool, string?)> HasPinProcess()
    {
        // ForcePinCheck overrides a stored Enable of false in memory only. Nothing in this method
        // writes the change back to the file.
        if (ForcePinCheck)
        {
            // 強制啟動檢查時，不允許關閉。
            PinCheck1!.Enable = true;
        }
        else
        {
            /// 是否不啟動密碼檢查，False: 啟動, true: 不啟動
            if (PinCheck1!.Enable == false)
            {
                return (true, "");
            }
        }

        // Three tries in total. The first prompt is plain, and the later two show the remaining
        // attempts, 2 and then 1.
        int maxRetryTimes = 3;
        int retryTimes = 0;

        do
        {
            // 開始檢查Pin Code
            string? pinCode;
            if (retryTimes == 0)
            {
                // A null or non-string popup result is treated as the user quitting.
                pinCode = await (Shell.Current.CurrentPage.ShowPopupAsync(new PinEntryPage(APPPinString!, PleaseEnterYourPINString!, OKString!, ExitTheApplicationString!)) as Task<object?>) as string;
            }
            else
            {
                pinCode = await (Shell.Current.CurrentPage.ShowPopupAsync(new PinEntryPage(IncorrectString!, AttemptsRemainingString! + (maxRetryTimes - retryTimes).ToString(), OKString!, ExitTheApplicationString!)) as Task<object?>) as string;
            }

            if (pinCode == null)
            {
                // 中途退出
                return (false, null);
            }
            // 檢查 PinCheck
            if (PinCheck1!.PinCode == pinCode)
            {
                return (true, "");
            }
            retryTimes++;
        } while (retryTimes < maxRetryTimes);
        // 輸入錯誤超過3次
        await Shell.Current.CurrentPage.DisplayAlert(IncorrectString, PINEntryFailedString, OKString);
        return (false, null);
    }

    static private async Task<(bool, string?)> HasNotPinProcess()
    {
        // 沒有 Pin Code
        if (ForcePinCheck)
        {
            try
            {
                // 一律輸入一次
                PinCheck1 = new PinCheck();
                PinCheck1.Enable = true;
                string? pinCode1;
                // Repeats until two matching entries of 6 to 12 characters that are not all
                // whitespace. Any exit choice returns (false, null) before the file is written.
                do
                {
                    pinCode1 = await (Shell.Current.CurrentPage.ShowPopupAsync(new PinEntryPage(APPPINSetupString!, FirstLoginString!, SetString!, ExitTheApplicationString!)) as Task<object?>) as string;
                    if (pinCode1 == null)
                    {
                        return (false, null);
                    }
                    if (pinCode1.Length < 6 || pinCode1.Length > 12)
                    {
                        // DisplayAlert returns false for the exit button, which ends setup.
                        if (await Shell.Current.CurrentPage.DisplayAlert(IncorrectString, AtLeast6CharString, ReEnterString, ExitTheApplicationString) == false)
                        {
                            return (false, null);
                        }
                        continue;
                    }
                    string? pinCode2 = await (Shell.Current.CurrentPage.ShowPopupAsync(new PinEntryPage(APPPINSetupString!, FirstLoginString2!, SetString!, ExitTheApplicationString!)) as Task<object?>) as string;
                    if (pinCode2 == null)
                    {
                        return (false, null);
                    }
                    if (pinCode1 != pinCode2)
                    {
                        if (await Shell.Current.CurrentPage.DisplayAlert(IncorrectString, SetPinDontMatchString, ReEnterString, ExitTheApplicationString) == false)
                        {
                            return (false, null);
                        }
                        continue;
                    }
                    if (pinCode1 == pinCode2)
                    {
                        if (pinCode1.Length < 6 || pinCode1.Length > 12)
                        {
                            if (await Shell.Current.CurrentPage.DisplayAlert(IncorrectString, AtLeast6CharString, ReEnterString, ExitTheApplicationString) == false)
                            {
                                return (false, null);
                            }
                            continue;
                        }
                    }
                    if (string.IsNullOrWhiteSpace(pinCode1)) continue;
                    else break;
                } while (true);

                // The file is written only after the loop succeeds. An exception from encrypting
                // or writing is returned as its message.
                PinCheck1.PinCode = pinCode1;
                {
                    var pinCheckCode2 = Convert.ToBase64String(AES_ECB_Manager.Encrypt(JsonConvert.SerializeObject(PinCheck1), AES_ECB_Manager.TheKey));
                    File.WriteAllText(SimulationDatabase.PinCheckPath, pinCheckCode2);
                }
            }
            catch (Exception ex )
            {
                return (false, ex.Message);
            }
            return (true, "");
        }
        // Without ForcePinCheck and with no stored PIN, a disabled in-memory instance is created
        // and nothing is saved, so this path repeats on every call.
        PinCheck1 = new PinCheck();
        PinCheck1.Enable = false;
        return (true, "");
    }
}
