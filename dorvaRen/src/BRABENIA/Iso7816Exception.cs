using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
#if UBUNTU
using Mono.Security.X509;
#endif


namespace BRABENIA
{
    /// <summary>
    /// Exception für iso7816 smartcards
    /// 
    /// </summary>
    public class Iso7816Exception : Exception
    {
        public enum EReason
        {
            IsoOK = 0,
            IsoSelectMF = -1,
            IsoReadFile01 = -2,
            IsoPACE = -3,
            IsoReadFile = -4,
            IsoSelectFile = -5,
            IsoSelectApp = -6,
            
            IsoUnknown = -99
        }

        private EReason m_reason;
        private string m_stringData;


        public Iso7816Exception(EReason reason)
        {
            m_reason = reason;
        }

        public Iso7816Exception(EReason reason, string stringData)
        {
            m_reason = reason;
            m_stringData = stringData;
        }

        public EReason Reason
        {
            set
            {
                m_reason = value;
            }
            get
            {
                return m_reason;
            }
        }

        public string StringData
        {
            set
            {
                m_stringData = value;
            }
            get
            {
                return m_stringData;
            }
        }


        public static string StatusDesc(EReason reason)
        {
            return string.Format("{0}", reason.ToString());
        }
    }
}
