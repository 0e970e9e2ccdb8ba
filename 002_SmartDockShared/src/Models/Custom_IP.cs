namespace SmartDockShared.Models
{
    /// <summary>
    /// One address range. For IPv4 it holds three fixed octets plus a last-octet span, shown as
    /// "a.b.c.start~end". For IPv6 it is either a single multicast entry, a DHCPv6 host range under
    /// IPv6Prefix, or IPv6Base with a count.
    /// </summary>
    public class Custom_IP
    {
        public bool Selected { get; set; }
        public string IP { get; set; }
        public int NetworkIdentifier { get; set; }
        public int NetworkPrefix { get; set; }
        public int Subnet { get; set; }
        public int HostID_Range_1 { get; set; }
        public int HostID_Range_2 { get; set; }
        public bool IsIPv6 { get; set; } = false;
        public string IPv6Base { get; set; } = "";
        public int IPv6Count { get; set; }
        public bool IsIPv6Multicast { get; set; } = false;
        public int IPv6MulticastLimit { get; set; } = 254;
        public bool IsIPv6DHCPv6Range { get; set; } = false;
        public string IPv6Prefix { get; set; } = "";
        public int IPv6PrefixLength { get; set; } = 64;
        public int IPv6HostID_Range_1 { get; set; } = 1;
        public int IPv6HostID_Range_2 { get; set; } = 254;

        /// <summary>
        /// Inclusive count. IPv4 10~20 gives 11, a multicast entry counts as 1, and an end below
        /// the start gives zero or less.
        /// </summary>
        public int ThisIPQuantity
        { 
            get 
            { 
                if (IsIPv6 == true)
                {
                    if (IsIPv6Multicast == true)
                        return 1;
                    else if (IsIPv6DHCPv6Range == true)
                        return IPv6HostID_Range_2 - IPv6HostID_Range_1 + 1;
                    else
                        return IPv6Count;
                }
                else
                    return HostID_Range_2 - HostID_Range_1 + 1;
            }
        }
        /// <summary>
        /// Static, so these values are shared by every instance.
        /// </summary>
        public static int IP_Counter { get; set; }
        public static int AllIPQuantity { get; set; }

        #region ==================【[Public Static] IsOverlap】==================
        /// <summary> If 2 IPs overlap, the results output is true.</summary>
        public static bool IsOverlap(Custom_IP ip1, Custom_IP ip2)
        {
            // 如果其中一個IP是IPv6
            if (ip1.IsIPv6 || ip2.IsIPv6)
            {
                //當 IPv6 兩者都是DHCPv6Range且前綴相同時，比較範圍
                if (ip1.IsIPv6DHCPv6Range == true && ip2.IsIPv6DHCPv6Range == true && ip1.IPv6Prefix == ip2.IPv6Prefix)
                    return ip1.IPv6HostID_Range_1 <= ip2.IPv6HostID_Range_2 && ip2.IPv6HostID_Range_1 <= ip1.IPv6HostID_Range_2;

                //否則兩者皆為IPv6時，進行完全比較
                else if (ip1.IsIPv6 && ip2.IsIPv6)
                {
                    // IPv6 entries that are not both DHCPv6 ranges with the same prefix overlap
                    // only when their bases are exactly equal strings.
                    return ip1.IPv6Base == ip2.IPv6Base;
                }
                else
                    return false;
            }
            else // IPv4比較
            {
                // Ranges in different a.b.c networks never overlap. Only the last-octet spans are
                // compared.
                if (ip1.NetworkIdentifier != ip2.NetworkIdentifier ||
                    ip1.NetworkPrefix != ip2.NetworkPrefix ||
                    ip1.Subnet != ip2.Subnet)
                    return false;

                int start1 = ip1.HostID_Range_1;
                int end1 = ip1.HostID_Range_2;
                int start2 = ip2.HostID_Range_1;
                int end2 = ip2.HostID_Range_2;

                // Both ends count. 1~10 and 10~20 overlap on 10, while 1~9 and 10~20 do not.
                return start1 <= end2 && start2 <= end1;
            }
        }
        #endregion ==================【[Public Static] IsOverlap】==================

        #region ==================【[ctor] Custom_IP】==================
        public Custom_IP()
        {
        }
        /// <summary>
        /// Copies every property field by field, so a new property has to be added here too.
        /// </summary>
        public Custom_IP(Custom_IP custom_IP)
        {
            Selected = custom_IP.Selected;
            IP = custom_IP.IP;
            IsIPv6 = custom_IP.IsIPv6;
            IPv6Base = custom_IP.IPv6Base;
            IPv6Count = custom_IP.IPv6Count;
            NetworkIdentifier = custom_IP.NetworkIdentifier;
            NetworkPrefix = custom_IP.NetworkPrefix;
            Subnet = custom_IP.Subnet;
            HostID_Range_1 = custom_IP.HostID_Range_1;
            HostID_Range_2 = custom_IP.HostID_Range_2;
            IsIPv6Multicast = custom_IP.IsIPv6Multicast;
            IPv6MulticastLimit = custom_IP.IPv6MulticastLimit;
            IsIPv6DHCPv6Range = custom_IP.IsIPv6DHCPv6Range;
            IPv6Prefix = custom_IP.IPv6Prefix;
            IPv6PrefixLength = custom_IP.IPv6PrefixLength;
            IPv6HostID_Range_1 = custom_IP.IPv6HostID_Range_1;
            IPv6HostID_Range_2 = custom_IP.IPv6HostID_Range_2;
        }
        public Custom_IP(string iPAddress)
        {
            string[] ipv4_spilt = iPAddress.Split('.', StringSplitOptions.None);

            if (ipv4_spilt.Length != 4)
                throw new Exception("IP Address length fail.");

            Selected = true;
            NetworkIdentifier = System.Convert.ToInt16(ipv4_spilt[0]);
            NetworkPrefix = System.Convert.ToInt16(ipv4_spilt[1]);
            Subnet = System.Convert.ToInt16(ipv4_spilt[2]);
            HostID_Range_1 = System.Convert.ToInt16(ipv4_spilt[3]);
            HostID_Range_2 = System.Convert.ToInt16(ipv4_spilt[3]);
            IP = NetworkIdentifier.ToString() + "." + NetworkPrefix.ToString() + "." + Subnet.ToString() + "." +
                            HostID_Range_1.ToString() + "~" + HostID_Range_2.ToString();
        }
        #endregion ==================【[ctor] Custom_IP】==================
    }
}
