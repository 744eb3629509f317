/*
 * Declares an exception type and two field-only classes; PakInfo groups an array of ResourceInfo
 * entries with a compression flag and a footer offset.
 */
using System;

namespace PainkillerPak
{
	public class PakException : Exception
	{
		public PakException() : base()
		{
		}

		public PakException(string Message) : base(Message)
		{
		}

		public PakException(string Message, Exception InnerException) : base(Message, InnerException)
		{
		}
	}

	internal class ResourceInfo
	{
		public int NameLength;
		public byte[] Name;
		public int Offset;
		public int Size;
		public int CompressedSize;
		public string DecryptedName;
		public int OriginalIndex;
		/// <summary>
		/// Deleted and FromLocal start false and LocalSource null, so a new entry carries none of
		/// these marks until code sets them.
		/// </summary>
		public bool Deleted = false;
		public bool FromLocal = false;
		public string LocalSource = null;
	}

	internal class PakInfo
	{
		public bool IsCompressed;
		public int FooterOffset;
		public ResourceInfo[] Resources;
	}
}
