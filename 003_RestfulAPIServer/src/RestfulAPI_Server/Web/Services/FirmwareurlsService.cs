using RestfulAPI_SimDatabase;
using ZallaTia.Models;
using System;

namespace RestfulAPI_Server.Web.Services;

public static class FirmwareurlsService
{
    // 公開屬性，用于存储 Firmwareurls 对象
    public static Firmwareurls Firmwareurls1 { get; } = new Firmwareurls();

    public static string Get_LatestVersionOfFirmware(string model)
    {
        int latest_version = 0;
        string latest_firmware_name = "";
        foreach (FirmZIP fz in Firmwareurls1?.content)
        {
            if (fz.name.Contains(model))
            {
                int version = Get_VersionValue(fz.version);
                if (version > latest_version)
                {
                    latest_version = version;
                    latest_firmware_name = fz.name + "_" + fz.version;
                }
            }
        }
        return latest_firmware_name;
    }

    public static int Get_LatestVersionOfFirmware_Int(string model)
    {
        if(string.IsNullOrEmpty(model))
            return 0;
        int latest_version = 0;
        foreach (FirmZIP fz in Firmwareurls1?.content)
        {
            if (fz.name.Contains(model))
            {
                int version = Get_VersionValue(fz.version);
                if (version > latest_version)
                {
                    latest_version = version;
                }
            }
        }
        return latest_version;
    }

    public static int Get_VersionValue(string version)
    {
        if (string.IsNullOrEmpty(version))
            return -1;
        try
        {
            var vversion = version.ToLower().Replace("v", "").Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (vversion.Length == 3)
            {
                return Convert.ToInt16(vversion[0]) * 1000000 + Convert.ToInt16(vversion[1]) * 10000 + Convert.ToInt16(vversion[2]) * 100;
            }
            else if (vversion.Length == 4)
            {
                return Convert.ToInt16(vversion[0]) * 1000000 + Convert.ToInt16(vversion[1]) * 10000 + Convert.ToInt16(vversion[2]) * 100 + Convert.ToInt16(vversion[3]);
            }
            else
                return -1;
        }
        catch
        {
            return -1;
        }
    }
}
