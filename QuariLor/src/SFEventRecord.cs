/*
 * Holds one reported event: its time, account, IPv4 and IPv6 addresses and a type string. All of
 * these are set only by the constructor and exposed through getter-only properties.
 */
using System;

namespace QuariLor
{
    public class SFEventRecord
    {
        private DateTime m_reportTime;
        private string m_account;
        private string m_addressV4;
        private string m_addressV6;
        private string m_typeToReport;

        /// <summary>
        /// No argument is checked, so null values are stored and later returned as given.
        /// </summary>
        public SFEventRecord(DateTime reportTime, string account, string addressV4, string addressV6,
            string typeToReport)
        {
            m_reportTime = reportTime;
            m_account = account;
            m_addressV4 = addressV4;
            m_addressV6 = addressV6;
            m_typeToReport = typeToReport;
        }

        public DateTime ReportTime
        {
            get
            {
                return m_reportTime;
            }
        }
        public string Account
        {
            get
            {
                return m_account;
            }
        }
        /// <summary>
        /// Prefers the IPv4 address and falls back to IPv6 when it is null or empty. For example,
        /// v4 "" and v6 "::1" yields "::1"; if both are empty, m_addressV6 is returned, whether
        /// empty or null.
        /// </summary>
        public string Address
        {
            get
            {
                if (String.IsNullOrEmpty(m_addressV4))
                {
                    return m_addressV6;
                }
                else
                {
                    return m_addressV4;
                }
            }
        }
        public string AddressV4
        {
            get
            {
                return m_addressV4;
            }
        }
        public string AddressV6
        {
            get
            {
                return m_addressV6;
            }
        }

        public string TypeToReport
        {
            get
            {
                return m_typeToReport;
            }
        }
    }
}
