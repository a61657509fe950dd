/*
 * Carries one file's name and raw bytes as a single serializable unit. The custom constructor and
 * GetObjectData store and restore exactly these two values under matching keys, so a key renamed
 * in one place must be renamed in the other.
 */
namespace SerialPortFileTransfer
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class FileTransferBO : ISerializable
    {
        public string FileName { get; set; }

        public byte[] FileContent { get; set; }

        /// <summary>
        /// Empty Constructor
        /// </summary>
        public FileTransferBO()
        {
        }

        public FileTransferBO(SerializationInfo info, StreamingContext ctxt)
        {
            FileName = (String)info.GetValue("FileName", typeof(string));
            FileContent = (byte[])info.GetValue("FileContent", typeof(byte[]));
        }

        //Serialization function
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("FileName", this.FileName);
            info.AddValue("FileContent", this.FileContent);
        }

    }
}
