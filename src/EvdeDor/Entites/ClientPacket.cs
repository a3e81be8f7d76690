/*
 * Packs a simple outgoing packet: a fixed 0xbd marker byte, the length in big-endian order, one
 * type byte, then the UTF-8 text of data.
 */
using UnityEngine;
using System;
using System.Text;

namespace EvdeDor.Entites{
	public struct ClientPacket
	{
		public byte head;
		public int length;
		public byte type;//1 json
		public string data;
		/// <summary>
		/// 打包网络包，用于发送
		/// </summary>
		public byte[] netPackageBytes()
		{
			// length sets the array size. It must cover the 6 header bytes plus the encoded data,
			// so a 10-byte string needs 16; a smaller value throws while copying.
			byte[] bytes=new byte[length];
			bytes [0] = 0xbd;
			int index = 0;
			index += 1;
			//包长度
			byte[] packageLenBytes = System.BitConverter.GetBytes (length);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (packageLenBytes);
			for (int i = 0; i < 4; i++) {
				bytes [index + i] = packageLenBytes [i];
			}
			index += 4;
			bytes[5]=type;
			index++;
			//数据
			byte[] packageDataBytes = Encoding.UTF8.GetBytes (this.data);
			if (packageDataBytes != null) {
				for (int i = 0; i < packageDataBytes.Length; i++) {
					bytes [index + i] = packageDataBytes [i];
				}
			}
			return bytes;
		}

	
		}
	}
