/*
 * Allocates a byte array of the given size, with the read and write indices starting at zero.
 */
using UnityEngine;

namespace EvdeDor.Entites{
	public class ByteBuffer
	{
		private int readIndex;
		private int writeIndex;
		private byte[] buffer;
		private int bufferSize;

		public ByteBuffer(int bufferSize)
		{
			this.bufferSize = bufferSize;
			this.readIndex = 0;
			this.writeIndex = 0;
			buffer=new byte[bufferSize];
		}
	}
}
