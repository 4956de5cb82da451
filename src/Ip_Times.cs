/*
 * Pairs one monitored address with its count of failed checks; the address is kept as given and
 * trimmed on each read.
 */
using System;

namespace ALNOVIK
{
    public class Ip_Times
    {
        private int times;
        public int ip_times
        {
            get
            {
                return times;
            }
            set
            {
                times = value;
            }
        }
        public string IP
        {
            get
            {
                return ip_str.Trim();
            }
            set
            {
                ip_str = value;
            }
        }
        private string ip_str = string.Empty;
    }
}
