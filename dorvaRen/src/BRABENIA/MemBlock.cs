using System;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
#if UBUNTU
using Mono.Security.X509;
#endif


namespace BRABENIA
{
    /// <summary>
    /// MemBlock ... simply a class for byte arrays
    /// </summary>
    public class MemBlock
    {
        public byte[] m_aData;

        public int Length
        {
            set {
                Array.Resize(ref m_aData, value);
            }
            get {
                return m_aData.Length;
            }
        }

        public byte[] Data
        {
            get {
                return m_aData;
            }
            set {
                m_aData = value;
            }
        }

        public MemBlock(byte[] p_aData) 
        {
            m_aData = new byte[p_aData.Length];
            Array.Copy(p_aData, m_aData, p_aData.Length);
        }

        public MemBlock() 
        {
            m_aData = new byte[0];
        }

        public MemBlock(int p_nLen)
        {
            m_aData = new byte[p_nLen];
        }

        public MemBlock(byte[] p_aData, int p_nStart, int p_nLen)
        {
            m_aData = new byte[p_nLen];
            Array.Copy(p_aData, p_nStart, m_aData, 0, p_nLen);
        }


        public MemBlock(string p_sHexString)
        {
            m_aData = ToByteField(p_sHexString);
        }

        public int Set(string p_sHexString)
        {
            m_aData = ToByteField(p_sHexString);
            if (m_aData == null)
                return 0;
            return m_aData.Length;
        }

        public int PadToLen(int p_nNewLen, byte p_nByteToPad)
        {
            if (p_nNewLen < m_aData.Length)
                return 0;

            int currLen = m_aData.Length;
            Array.Resize(ref m_aData, p_nNewLen);
            for (int i= currLen; i < p_nNewLen; i++)
            {
                m_aData[i] = p_nByteToPad;
            }
            return p_nNewLen - currLen;
        }

        public int PadToLen(int p_nNewLen)
        {
            if (p_nNewLen < m_aData.Length)
                return 0;

            int currLen = m_aData.Length;
            int lenDiff = p_nNewLen - currLen;
            Array.Resize(ref m_aData, p_nNewLen);
            Array.Copy(GetRandom((uint)lenDiff), 0, m_aData, currLen, lenDiff);
            return lenDiff;
        }



        public MemBlock Mid(int p_nStart, int p_nLen)
        {
            MemBlock b = new MemBlock(p_nLen);
            Array.Copy(m_aData, p_nStart, b.m_aData, 0, p_nLen);
            return b;
        }

        public MemBlock Mid(int p_nStart)
        {
            return this.Mid(p_nStart, (this.Length - p_nStart));
        }

        public byte[] Add(byte p_nByteToAdd)
        {
            int newLen = m_aData.Length + 1;
            Array.Resize(ref m_aData, newLen);
            m_aData[m_aData.Length - 1] = p_nByteToAdd;
            return m_aData;
        }

        public byte[] Add(byte[] p_aBytesToAdd)
        {
            int newLen = m_aData.Length + p_aBytesToAdd.Length;
            Array.Resize(ref m_aData, newLen);
            Array.Copy(p_aBytesToAdd, 0, m_aData, m_aData.Length - p_aBytesToAdd.Length, p_aBytesToAdd.Length);
            return m_aData;
        }

        public byte[] Add(MemBlock p_cMemBlockToAdd)
        {
            int newLen = m_aData.Length + p_cMemBlockToAdd.m_aData.Length;
            Array.Resize(ref m_aData, newLen);
            Array.Copy(p_cMemBlockToAdd.m_aData, 0, m_aData, m_aData.Length - p_cMemBlockToAdd.m_aData.Length, p_cMemBlockToAdd.m_aData.Length);
            return m_aData;
        }

        public byte[] Add(string p_aDataToAdd)
        {
            MemBlock tmp = new MemBlock(p_aDataToAdd);
            return this.Add(tmp);
        }

        public string String
        {
            set
            {
                this.Set(value);
            }
            get
            {
                return GetAsString();
            }
        }

        public string StringNoSeperators
        {
            set
            {
                this.Set(value);
            }
            get
            {
                return GetAsString().Replace(" ","");
            }
        }

        public string GetAsString()
        {
            if (m_aData == null)
                return "";
            return ToHexString(m_aData);
        }

        public int RemoveBytes(int p_nCount)
        {
            if (m_aData == null)
                return 0;
            if (m_aData.Length < p_nCount)
                return 0;
            byte[] newData = new byte[m_aData.Length - p_nCount];
            Array.Copy(m_aData, newData, m_aData.Length - p_nCount);
            m_aData = newData;
            return m_aData.Length;
        }

        public byte GetBit(int p_nBitIdx)
        {
            int nByteIdx = p_nBitIdx / 8;
            int nBitIdx = p_nBitIdx % 8;
            byte shiftByte = (byte)(m_aData[nByteIdx] << nBitIdx);
            byte b = 0;
            if ((shiftByte & 0x80) > 0)
                b = 1;
            else
                b = 0;
            return b;
        }

        public void SetBit(int p_nBitIdx, bool value)
        {
            int nByteIdx = p_nBitIdx / 8;
            int nBitIdx = p_nBitIdx % 8;
            if (value)
            {
                byte setBitByte = (byte)(0x80 >> nBitIdx);
                m_aData[nByteIdx] |= setBitByte;
            }
            else
            {
                byte clrBitByte = (byte)~(0x80 >> nBitIdx);
                m_aData[nByteIdx] &= clrBitByte;
            }
        }
        public static bool operator != (MemBlock obj1, MemBlock obj2)
        {
            return !(obj1 == obj2);
        }

        public static bool operator == (MemBlock obj1, MemBlock obj2)
        {
            if (Object.ReferenceEquals(obj1, obj2))
            {
                return true;
            }
            if (Object.ReferenceEquals(obj1, null) || Object.ReferenceEquals(obj2, null))
            {
                return false;
            }
            return obj1.Compare(obj2);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is MemBlock))
                return false;
            return this == (MemBlock)obj;
        }

        public bool Equals(MemBlock obj)
        {
            return this == obj;
        }

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (byte b in m_aData)
                hash = hash * 31 + b;
            return hash;
        }

        public static byte HexDigitToValue(char p_cHexDigit)
        {
            byte nReturn = 0;

            switch (p_cHexDigit)
            {
                case '0': nReturn = 0x00; break;
                case '1': nReturn = 0x01; break;
                case '2': nReturn = 0x02; break;
                case '3': nReturn = 0x03; break;
                case '4': nReturn = 0x04; break;
                case '5': nReturn = 0x05; break;
                case '6': nReturn = 0x06; break;
                case '7': nReturn = 0x07; break;
                case '8': nReturn = 0x08; break;
                case '9': nReturn = 0x09; break;
                case 'A': nReturn = 0x0a; break;
                case 'B': nReturn = 0x0b; break;
                case 'C': nReturn = 0x0c; break;
                case 'D': nReturn = 0x0d; break;
                case 'E': nReturn = 0x0e; break;
                case 'F': nReturn = 0x0f; break;
            }

            return nReturn;
        }

        public static byte[] ToByteField(string p_sHexString)
        {
            p_sHexString = p_sHexString.Replace(" ", "");
            p_sHexString = p_sHexString.ToUpper();
            if(p_sHexString.Length %2 > 0)
            {
                return new byte[0];
            }
            byte [] buf = new byte [p_sHexString.Length / 2];
            for (int i = 0; i < p_sHexString.Length; i += 2)
            {
                byte val1 = MemBlock.HexDigitToValue(p_sHexString[i]);
                byte val2 = MemBlock.HexDigitToValue(p_sHexString[i+1]);
                buf[i / 2] = (byte)((val1 << 4) + val2);
            }
            return buf;
        }

        public static string ToHexString(byte val, bool addHexPrefix = false)
        {
            string strResult = val.ToString("x");
            if (strResult.Length == 1)
            {
                strResult = "0" + strResult;
            }
            return (addHexPrefix ? "0x" : "") + strResult;
        }

        public static string ToHexString(byte[] p_aBinField)
        {
            string sHex = "";
            if(p_aBinField != null)
            {
                for (int i=0;i < p_aBinField.Length;i++)
                {
                    string cb = p_aBinField[i].ToString("x"); 
                    if(cb.Length == 1)
                    {
                        cb = "0" + cb;
                    }
                    sHex += cb + " ";
                }
                sHex = sHex.ToUpper();
            }
            return sHex;
        }

        public static string ShortToHex(ushort p_nValue)
        {
           return MemBlock.ToHexString(new byte[]{ (byte)((p_nValue & 0xFF00)>>8), (byte)(p_nValue & 0x00FF)});
        }

        public static byte[] GetRandom(uint p_nLen)
        {
            byte[] aRnd = new byte[p_nLen];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(aRnd);
            }
            return aRnd;
        }

        public int RemoveLeadingZeroBytes()
        {
            return RemoveLeadingBytes(0x00);
        }

        public int RemoveLeadingBytes(byte p_nVal)
        {
            int idx = 0;
            for (idx = 0; idx < this.Length; idx++)
            {
                if (m_aData[idx] != p_nVal)
                    break;
            }

            if (idx < this.Length && idx != 0)
            {
                int newLen = this.Length - idx;
                byte[] newArray = this.m_aData;
                m_aData = new byte[newLen];
                Array.Copy(newArray, idx, this.m_aData, 0, newLen);
            }
            return this.Length - idx;
        }

        public bool Compare(MemBlock objToCompare)
        {
            if (this.Length != objToCompare.Length)
                return false;
            for (int i = 0; i < m_aData.Length; i++)
            {
                if (m_aData[i] != objToCompare.Data[i])
                    return false;
            }
            return true;

        }

        public string GetValueAsString()
        {
            System.Text.ASCIIEncoding ae = new System.Text.ASCIIEncoding();
            return ae.GetString(this.Data);
        }
    }
}
