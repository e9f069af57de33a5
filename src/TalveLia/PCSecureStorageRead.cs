using System;

namespace TalveLia
{
    internal partial class PCSecureStorage
    {
        /// <summary>
        /// Common reads share one position across all instances. File streams must be open.
        /// </summary>
        public virtual int Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            if (m_streamID == SecureStreamId.Common)
            {
                return commonMemoryStream.Read(buffer, offset, count);
            }
            else
            {
                if (m_fStream != null)
                {
                    return m_fStream.Read(buffer, offset, count);
                }
                else
                {
                    throw new InvalidOperationException("SecureStream is not open at Read method call.");
                }
            }
        }
    }
}
