using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace TalveLia
{
    /// <summary>
    /// Resolves the machine-wide folder that holds every stream file, and creates it the first time
    /// it is found missing.
    /// </summary>
    internal class SpecialFolderPath
    {
        private const string c_agilentTechnologiesDirectoryName = "Agilent Technologies, Inc";

        /// <summary>
        /// Parents that must exist before the fixed subdirectory is made. A new array is built on
        /// every get.
        /// </summary>
        internal static string[] DirectoriesContainingValue
        {
            get
            {
                string[] directories = new string[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            };
                
                return directories;
            }
        }

        /// <summary>
        /// Computed once, when the type is initialized: CommonApplicationData combined with a fixed
        /// subdirectory name.
        /// </summary>
        private static readonly string c_specialFolderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), c_agilentTechnologiesDirectoryName);

        internal static string Value
        {
            get
            {                
               // After the folder exists, each get only checks for it. Parents are created first,
               // then the subdirectory.
               if (!System.IO.Directory.Exists(c_specialFolderPath))
                {
                    foreach (string directory in DirectoriesContainingValue)
                    {
                        if (!System.IO.Directory.Exists(directory))
                        {
                            System.IO.Directory.CreateDirectory(directory);
                        }    
                    }                    
                    System.IO.Directory.CreateDirectory(c_specialFolderPath);
                }
               
                return c_specialFolderPath;
            }
        }
    }

    internal partial class PCSecureStorage
    {
        #region Definitions
        /// <summary>
        /// Callers pass these as numeric ids (the tests cast 0..3), so the order and values must
        /// stay as they are. Common has no file; the other three each map to one file.
        /// </summary>
        public enum SecureStreamId
        {
            Common = 0,
            Crypto,
            Cal,
            InstrSpecific,
        };

        #endregion
        #region Constants
        private const int c_lengthFieldSize = 4;
        /// <summary>
        /// Evaluating this creates the storage folder when the type is initialized. A failure there
        /// surfaces as a TypeInitializationException, not as an IOException from Init.
        /// </summary>
        private static readonly string c_specialFolderPath = SpecialFolderPath.Value;
        private const int c_lastWriteableCryptoByteDelta = 100;
        /// <summary>
        /// These four sizes fix the key block that InitCryptoKeys writes: 32 + 16 + 32 + 16 = 96
        /// bytes.
        /// </summary>
        private const int c_cryptoKeySize = 32;
        private const int c_cryptoKeyIVSize = 16;
        private const int c_hashKeySize = 32;
        private const int c_hashKeyIVSize = 16;
        private const string c_databasePassword = "<database-password>";

        #endregion
        #region Declarations

        /// <summary>
        /// Static, so all Common instances share its content and its position. Write and SetLength
        /// never touch it.
        /// </summary>
        private static MemoryStream commonMemoryStream = new MemoryStream();
        /// <summary>
        /// Static and shared by every instance. The key properties return these arrays themselves,
        /// so a caller's change reaches everyone.
        /// </summary>
        private static readonly byte[] s_cryptoKey = new byte[c_cryptoKeySize];
        private static readonly byte[] s_cryptoIV = new byte[c_cryptoKeyIVSize];
        private static readonly byte[] s_hashKey = new byte[c_hashKeySize];
        private static readonly byte[] s_hashIV = new byte[c_hashKeyIVSize];

        private FileStream m_fStream = null;
        private SecureStreamId m_streamID;
        private int m_commonStreamLength;        
        public  static string s_modelNumber = "PCSERNO";
        /// <summary>
        /// Keeps the access rule to one change per instance, made on the first open only.
        /// </summary>
        private bool alreadyChangedFileAccess;
        private bool cryptoStreamInitialized;
        /// <summary>
        /// Static. The last Init on a file stream sets it, and Write recreates that directory if it
        /// disappears.
        /// </summary>
        private static string s_fileDir = null;

        #endregion

        #region Function Definitions

        /// <summary>
        /// Snapshot only. Data added to the common stream later does not change Capacity or
        /// ReadLength for this instance.
        /// </summary>
        internal PCSecureStorage()
        {
            m_commonStreamLength = (int)commonMemoryStream.Length;
        }

        /// <summary>
        /// Truncates a file stream to zero. Does nothing if the file is not open, and throws for
        /// Common.
        /// </summary>
        public virtual void Clear()
        {
            if (m_streamID == SecureStreamId.Common)
            {
                throw new InvalidOperationException("Cannot Clear a Common SecureStream");
            }

            if (m_fStream != null)
            {
                m_fStream.Position = 0;
                m_fStream.SetLength(0);
            }
        }

        /// <summary>
        /// Replaces m_fStream without closing it, so callers close it first. FileShare.ReadWrite
        /// lets other instances open the same file. The FileStream constructor creates the file
        /// before ChangeFileAccess runs; that method skips files that do not exist.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "callingMethod", Justification="private method, parameter used for debugging only.")]
        public void OpenUnderlyingStream(FileMode mode, string callingMethod)
        {            
            string fileName = PathForStreamID(m_streamID, c_specialFolderPath);
            m_fStream = new FileStream(fileName, mode, FileAccess.ReadWrite, FileShare.ReadWrite);
            if (!alreadyChangedFileAccess)
            {
                ChangeFileAccess(fileName);
                alreadyChangedFileAccess = true;
            }
               
        }

      
        /// <summary>
        /// Used in error text. An unknown id gives an empty string rather than an exception.
        /// </summary>
        public static string StreamName(SecureStreamId streamId)  
 	    {  
 		    switch (streamId)  
            { 
 	            case SecureStreamId.Common: 
                    return "Common"; 
 	            case SecureStreamId.Crypto: 
                    return "Crypto"; 
                case SecureStreamId.Cal: 
                    return "Cal"; 
 	            case SecureStreamId.InstrSpecific: 
                    return "InstrSpecific"; 
 	            default: 
 		            return ""; 
 	        } 
 	    } 

        /// <summary>
        /// The file names are fixed. Renaming one leaves data stored under the old name
        /// unreachable. An unknown id throws.
        /// </summary>
        internal static string PathForStreamID(SecureStreamId streamId, string specialFolderPath) 
 	    { 
 		    switch (streamId) 
 		    { 
 	            case SecureStreamId.Common: 
                    return System.IO.Path.Combine(specialFolderPath, "as3249a"); 
                case SecureStreamId.Crypto: 
                    return System.IO.Path.Combine(specialFolderPath, "1s23o8g");  
                case SecureStreamId.Cal: 
                    return System.IO.Path.Combine(specialFolderPath, "k298dle");
                case SecureStreamId.InstrSpecific: 
                    return System.IO.Path.Combine(specialFolderPath, "258skei"); 
 	            default:
                    throw new ArgumentOutOfRangeException("streamId", "Invalid SecureStreamId");
 	        } 
 	    } 

        /// <summary>
        /// Nulling the field makes IsStreamOpen false and makes the next Write reopen the file.
        /// </summary>
        internal virtual void Close()
        {
            if (m_fStream != null)
            {
                m_fStream.Close();
                m_fStream = null;
            }
        }

        public virtual void Flush()
        {
            if (m_fStream != null)
            {
                m_fStream.Flush();
            }
        }

        /// <summary>
        /// Common opens nothing. A file stream is closed first, so re-Init does not leave the old
        /// handle open. OpenOrCreate keeps existing content. Open failures are rethrown as an
        /// IOException that names the stream and path. Success always returns true.
        /// </summary>
        public virtual bool Init(SecureStreamId streamIdentifier) 
        { 
 	        m_streamID = streamIdentifier;   
            if (m_streamID != SecureStreamId.Common)  
            {  
                string fileName = PathForStreamID(m_streamID, c_specialFolderPath);
                s_fileDir = System.IO.Path.GetDirectoryName(fileName);  
                Exception throwable = null;  
                try  
                {  
                    System.IO.Directory.CreateDirectory(s_fileDir);  
                    Close();  
                    this.OpenUnderlyingStream(System.IO.FileMode.OpenOrCreate, "Init");  

                }  
                catch(IOException ex)  
                {  
                    throwable = ex;
                }  
                catch (System.Security.SecurityException sx)
                {
                    throwable = sx;
                }
                catch (UnauthorizedAccessException e)
                {
                    throwable = e;
                }
                if (throwable != null)  
                {  
                    throw new IOException(String.Format("Couldn't init {0} stream, file '{1}'", StreamName(streamIdentifier), fileName), throwable);  
                }  
            } 
            return true; 
        }  
        /// <summary>
        /// Writes the shared key arrays just past Capacity. With Capacity 65536 the offsets are:
        /// key 65536, IV 65568, hash key 65584, hash IV 65616, ending at 65632. The length read
        /// beforehand is then set again, and the position is restored.
        /// </summary>
        private void InitCryptoKeys() 
        {  
 	        if (m_streamID == SecureStreamId.Crypto) 
            { 
                int length = ReadLength(); 
                long currentPosition = m_fStream.Position; 
                int keyOffset = this.Capacity; 
                int ivOffset = keyOffset + s_cryptoKey.Length; 
                int hashKeyOffset = ivOffset + s_cryptoIV.Length; 
                int hashIvOffset = hashKeyOffset + s_hashKey.Length; 
                m_fStream.Seek(keyOffset, SeekOrigin.Begin); 
                m_fStream.Write(s_cryptoKey, 0, s_cryptoKey.Length); 
                m_fStream.Seek(ivOffset, SeekOrigin.Begin); 
                m_fStream.Write(s_cryptoIV, 0, s_cryptoIV.Length); 
                m_fStream.Seek(hashKeyOffset, SeekOrigin.Begin); 
                m_fStream.Write(s_hashKey, 0, s_hashKey.Length); 
                m_fStream.Seek(hashIvOffset, SeekOrigin.Begin); 
                m_fStream.Write(s_hashIV, 0, s_hashIV.Length); 
                SetLength(length); 
                m_fStream.Position = currentPosition;
            } 
        }

        /// <summary>
        /// A single Allow rule giving the world SID full control. Inheritance is turned off, so
        /// this rule is the file's whole ACL.
        /// </summary>
        private static System.Security.AccessControl.FileSecurity FullControlFileSecurity()
        {
            System.Security.AccessControl.FileSecurity security = new System.Security.AccessControl.FileSecurity();
            // Grant Full Control world wide access to the file
            System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

            // don't inherit security descriptor from the parent directory, PROTECTED makes sure of that.
            security.SetAccessRuleProtection(true, false);
            return security;
        }

        /// <summary>
        /// Security and platform failures are only logged, as Information, and then swallowed. Any
        /// other exception reaches the caller.
        /// </summary>
        private static void ChangeFileAccess(string fileName)
        {
            try
            {
                if (!string.IsNullOrEmpty(fileName) && System.IO.File.Exists(fileName))
                {
                    System.IO.File.SetAccessControl(fileName, FullControlFileSecurity());
                }
            }
            catch (System.Security.SecurityException e)
            {
                EventLogManaged.EventLogHelper.WriteEntry("Security Exception thrown when setting access control on file: " + fileName +
                    "; details: " + e.ToString(), EventLogManaged.EventLogEntryType.Information, EventLogManaged.EventId.General);                
            }          
            catch (PlatformNotSupportedException e)
            {
                EventLogManaged.EventLogHelper.WriteEntry("Platform does not support access control on file: " + fileName +
                    "; details: " + e.ToString(), EventLogManaged.EventLogEntryType.Information, EventLogManaged.EventId.General);
            }
        }
        

        public bool IsStreamOpen()
        {
            return m_fStream != null;
        }

        /// <summary>
        /// For Common with a zero snapshot, this reads up to 2000 bytes from the shared memory
        /// stream. The result is the number of bytes read, and the read also moves that stream's
        /// position.
        /// </summary>
        private int ReadLength()
        {
            if (m_streamID == SecureStreamId.Common)
            {
                int cstreamLength = m_commonStreamLength;
                if (cstreamLength == 0)
                {
                    return this.Read(new Byte[2000], 0, 2000);
                }
                else
                {
                    return cstreamLength;
                }
            }
            else
            {
                if (m_fStream != null)
                {
                    return (int)m_fStream.Length;
                }
                else
                {
                    throw new InvalidOperationException("SecureStream is not open at ReadLength method call.");
                }
            }
        }

        /// <summary>
        /// For Common, a target outside [0, Length) is ignored without an exception, and the
        /// current position is returned. For example, with Length 10, Seek(0, End) gives 10, which
        /// is rejected.
        /// </summary>
        public virtual long Seek(long offset, SeekOrigin origin)
        {
            if (m_streamID == SecureStreamId.Common)
            {
                long newPosition;
                switch (origin)
                {
                    case SeekOrigin.Begin:
                        {
                            newPosition = 0 + offset;
                            break;
                        }
                    case SeekOrigin.Current:
                        {
                            newPosition = Position + offset;
                            break;
                        }
                    case SeekOrigin.End:
                        {
                            newPosition = commonMemoryStream.Length + offset;
                            break;
                        }
                    default:
                        {
                            throw new ArgumentException("Invalid SeekOrigin");
                        }
                }
                if ((newPosition < commonMemoryStream.Length) && (newPosition >= 0))
                {
                    this.Position = newPosition;
                    commonMemoryStream.Seek(newPosition, SeekOrigin.Begin);
                }            
                return this.Position;
            }
            else
            {
                if (m_fStream != null)
                {
                    return m_fStream.Seek(offset, origin);
                }
                else
                {
                    throw new InvalidOperationException("SecureStream is not open at Seek property call.");
                }
            }
        }

        /// <summary>
        /// Does nothing for Common.
        /// </summary>
        public virtual void SetLength(Int64 value)
        {
            if (m_streamID != SecureStreamId.Common)
            {
                if (m_fStream != null)
                {
                    m_fStream.SetLength(value);
                }
                else
                {
                    throw new InvalidOperationException("SecureStream is not open at SetLength method call.");
                }
            }
        }

        /// <summary>
        /// Writes to Common are ignored. Needs a prior Init on a file stream so that s_fileDir is
        /// set.
        /// </summary>
        public virtual void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            if (m_streamID != SecureStreamId.Common)
            {
                if (!System.IO.Directory.Exists(s_fileDir))  
                {  
                    // Closes the handle to the deleted file so that the open below makes a new
                    // file.
                    this.Close();
                    System.IO.Directory.CreateDirectory(s_fileDir);  
                }  

                if (m_fStream == null)  
                {  
                    // FileMode.Create truncates whatever the file held.
                    this.OpenUnderlyingStream(System.IO.FileMode.Create, "Write");
                    // Key setup runs at most once per instance, on the first reopen of the Crypto
                    // stream.
                    if ((m_streamID == SecureStreamId.Crypto) && (!this.cryptoStreamInitialized))
                    {
                        InitCryptoKeys();
                        this.cryptoStreamInitialized = true;
                    }  
                }  

                m_fStream.Write(buffer, offset, count);
                // Truncates at the end of this write. Writing 5 bytes at position 0 of a 20-byte
                // file leaves 5 bytes.
                SetLength(m_fStream.Position);

            }            
        }

        #endregion
        #region Properties
        /// <summary>
        /// Not the file length. Common returns its snapshot, and the file streams a fixed 64 KiB.
        /// </summary>
        public int Capacity
        {
            get
            {
                switch (this.m_streamID)
	            {
                    case SecureStreamId.Common: 
                        return m_commonStreamLength;
                    case SecureStreamId.Crypto:
                    case SecureStreamId.Cal:
                    case SecureStreamId.InstrSpecific:
                        // The large size was chosen to result in standard file buffer sizes                       
                        return 65536;
                    default:                        
                        Debug.Fail("Use of unexpected stream enumerated by SecureStreamId");
                        return 0;
                }
            }
        }
        public byte[] CryptoIV
        {
            get { return s_cryptoIV; }
        }

        public byte[] CryptoKey
        {
            get { return s_cryptoKey; }
        }

        public byte[] HashIV
        {
            get { return s_hashIV; }
        }

        public byte[] HashKey
        {
            get { return s_hashKey; }
        }
        /// <summary>
        /// For Common this can read from, and advance, the shared memory stream.
        /// </summary>
        public Int64 Length
        {
            get { return this.ReadLength(); }
        }

        public Int64 Position
        {
            // Setting the position of a closed file stream is ignored.
            set 
            { 
                if (m_streamID == SecureStreamId.Common)
                {
                    commonMemoryStream.Position = value;
                }
                else
                {
                    if (m_fStream != null)
                    {
                        m_fStream.Position = value; 
                    }
                }
            }
            get 
            {
                if (m_streamID == SecureStreamId.Common)
                {
                    return commonMemoryStream.Position;
                }
                else
                {
                    // A closed file stream reports position 0.
                    if (m_fStream != null)
                    {
                        return m_fStream.Position;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
        }
        public Int32 Size
        {
            get { return Capacity; }
        }
        /// <summary>
        /// Null while closed and always null for Common.
        /// </summary>
        public Stream UnderlyingStream
        {
            get { return m_fStream; }
        }
        #endregion
    }

}
