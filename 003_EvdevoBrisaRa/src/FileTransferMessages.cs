using System;

namespace Evdevo.BrisaRa
{
	public abstract class FileTransferMessageOld : FileMessage
	{
	}

	/// <summary>
	/// Numbers 18, 27 and 29 identify these older file-transfer messages and must stay unchanged.
	/// </summary>
	[Message(18)]
	public class FileStartMessageOld : FileTransferMessageOld
	{
		public String FilePath { get; set; }

		public Int32 BlockCount { get; set; }

		public FileAction Action { get; set; }
	}
    
    [Message(27)]
    public class FileDataMessageOld : FileTransferMessageOld
    {
        /// <summary>
        /// Holds one block of file data as a slice of a larger array.
        /// </summary>
        public ArraySegment<Byte> Data { get; set; }
    }
    
    [Message(29)]
    public class DirectoryMessageOld : FileTransferMessageOld
    {
        public String DirectoryPath { get; set; }
    }
}
