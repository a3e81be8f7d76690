/*
 * Models a binary message: a 19-byte big-endian header (marker, total length, session, message
 * type, message id, user id) followed by UTF-8 content. To send, set the fields and Content, call
 * populateNetPackage to compute the total length, then call netPackageBytes; to receive, parse
 * reads the same layout. Content and ByteData mirror each other: setting Content refreshes
 * ByteData, and reading Content decodes ByteData on demand. The static read and write helpers
 * convert single values to and from big-endian order on any host.
 */
using System;
using System.Text;

namespace EvdeDor.Entites{
	//网络包
	[Serializable]
	public struct  NetPackage{
		private byte header;//包头 1字节
		private int packageLen;//包长 字节0-3 4
		private int sessionId;//会话id字节4-7 4
		private short messageType; //消息类型 8-9字节 2
		private int messageId;//消息唯一id 字节 10-13 4
		private int userId;//用户id字节 14-17 4
		private string content; //内容
		/// <summary>
		/// UTF-8 payload written after the header; its length plus 19 becomes the package length.
		/// </summary>
		private byte[] byteData;
	
		#region Feilds
		public byte Header{
			get{
				return header;
			}
			set{
				this.header=value;
			}
		}
		public int PackageLength{
			get{
				return packageLen;
			}
			set{
				this.packageLen=value;
			}
		}
		public int SessionId{
			get{
				return sessionId;
			}
			set{
				this.sessionId=value;
			}
		}
		public  short MessageType{
			get{
				return messageType;
			}
			set{
				this.messageType=value;
			}
		}
		public int MessageId{
			get{
				return messageId;
			}
			set{
				this.messageId=value;
			}
		}
		public int UserId{
			get{
				return userId;
			}
			set{
				this.userId=value;
			}
		}
		public string Content{
			get{ 
				// Decoding happens only while no text is held, so a ByteData assigned after
				// Content was set or read is not reflected here.
				if (content == null && ByteData != null) {
					content = Encoding.UTF8.GetString(ByteData);
				}
				return content;
			
			}
			set{
				this.content=value;
				// Assigning null leaves byteData unchanged, so the previous payload is still
				// serialized.
				if (content != null) {
					byteData = Encoding.UTF8.GetBytes(value);
				}
			
			}
		}
		public byte[] ByteData {
			get{ 
				return this.byteData;
			}
			set{ 
				this.byteData = value;
			}
		}
		#endregion
		/// <summary>
		/// 用字节数组构造网络包
		/// </summary>
		/// <param name="data">Data.</param>
		public static NetPackage parse(byte[] data)
		{
			NetPackage netPackage=new NetPackage();
			// Input shorter than the 19-byte header yields a default package: all fields zero and
			// Content null.
			if (data == null || data.Length < 19)
				return netPackage;
			int index = 0;
			index += 1;//跳过包头
			int packLen = readInt32 (data, index);
            // A declared length larger than the buffer, or positive but below 19, is rejected the
            // same way. A length of zero or less passes and gives the header fields without
            // content.
            if (packLen > data.Length || (packLen > 0 && packLen < 19))
                return netPackage;
			index += 4;
			int sessionId = readInt32 (data, index);
			index += 4;
			short messageType = readInt16(data, index);
			index += 2;
			int messageId = readInt32(data, index);
			index += 4;
			int userId = readInt32(data, index);
			index += 4;

			netPackage.Header = data [0];
			netPackage.PackageLength = packLen;
			netPackage.MessageType = messageType;
			netPackage.MessageId = messageId;
			netPackage.SessionId = sessionId;
			netPackage.UserId = userId;
			// Content spans offset 19 up to the declared length, so trailing bytes are ignored;
			// packLen 21 in a 30-byte buffer decodes only bytes 19 and 20.
			if (packLen > 0) {
				byte[] bytes = new byte[packLen-19];
				Buffer.BlockCopy (data, 19, bytes, 0, packLen - 19);
				string content = Encoding.UTF8.GetString (bytes);
				netPackage.Content = content;
			}
		
			return netPackage;
		}

		/// <summary>
		/// 填充网络包
		/// </summary>
		/// <returns>The net package.</returns>
		public NetPackage populateNetPackage()
		{
			// 19 is the header size: 1 marker + 4 length + 4 session + 2 type + 4 message id + 4
			// user id. A 2-byte payload therefore gives 21. The struct is updated in place and a
			// copy is returned.
			int netPackLength =  19;
			if (ByteData != null) {
				netPackLength = netPackLength + ByteData.Length;
			}
			PackageLength = netPackLength;
			return this;
		}

		/// <summary>
		/// 打包网络包，用于发送
		/// </summary>
		public byte[] netPackageBytes()
		{
			// The array is sized from PackageLength, so populateNetPackage must run first. With
			// the default of 0 the first write throws, and a length below 19 plus the payload
			// throws while copying.
			byte[] bytes=new byte[(PackageLength)];
			bytes [0] = Header;
			int index = 0;
			index += 1;
			//包长度
			byte[] fieldBytes = System.BitConverter.GetBytes (PackageLength);
			// BitConverter follows host byte order, and reversing on little-endian hosts puts the
			// most significant byte first; a length of 21 is written as 00 00 00 15 at offsets 1
			// to 4.
			if (BitConverter.IsLittleEndian)
				Array.Reverse (fieldBytes);
			for (int i = 0; i < 4; i++) {
				bytes [index + i] = fieldBytes [i];
			}
			index += 4;
			//会话id
			fieldBytes = BitConverter.GetBytes (SessionId);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (fieldBytes);
			for (int i = 0; i < 4; i++) {
				bytes [index + i] = fieldBytes [i];
			}
			index += 4;
			//消息类型
			fieldBytes = BitConverter.GetBytes (MessageType);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (fieldBytes);
			// Only two bytes are copied, because the message type is a short at offsets 9 and 10.
			for (int i = 0; i < 2; i++) {
				bytes [index + i] = fieldBytes [i];
			}
			index += 2; 
			//消息Id
			fieldBytes = BitConverter.GetBytes (this.MessageId);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (fieldBytes);
			for (int i = 0; i < 4; i++) {
				bytes [index + i] = fieldBytes [i];
			}
			index += 4; 
			//UserId
			fieldBytes = BitConverter.GetBytes (UserId);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (fieldBytes);
			for (int i = 0; i < 4; i++) {
				bytes [index + i] = fieldBytes [i];
			}
			index += 4; 

			// The payload starts at offset 19, right after the user id.
			if (ByteData != null) {
				for(int i=0;i<this.ByteData.Length;i++)
				{
					bytes [index + i] = ByteData [i];
				}
			}

			return bytes;

		}
		/// <summary>
		/// Writes the same layout into the caller's array and returns that array. The array must
		/// hold at least 19 bytes plus the payload, and PackageLength is written as stored, not
		/// recomputed.
		/// </summary>
		public byte[] netPackageBytes(byte[] data)
		{
			data [0] = Header;
			int index = 0;
			index += 1;
			//包长度
			byte[] fieldBytes = System.BitConverter.GetBytes (PackageLength);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (fieldBytes);
			for (int i = 0; i < 4; i++) {
				data [index + i] = fieldBytes [i];
			}
			index += 4;
			//会话id
			fieldBytes = BitConverter.GetBytes (SessionId);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (fieldBytes);
			for (int i = 0; i < 4; i++) {
				data [index + i] = fieldBytes [i];
			}
			index += 4;
			//消息类型
			fieldBytes = BitConverter.GetBytes (MessageType);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (fieldBytes);
			for (int i = 0; i < 2; i++) {
				data [index + i] = fieldBytes [i];
			}
			index += 2; 
			//消息Id
			fieldBytes = BitConverter.GetBytes (this.MessageId);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (fieldBytes);
			for (int i = 0; i < 4; i++) {
				data [index + i] = fieldBytes [i];
			}
			index += 4; 
			//UserId
			fieldBytes = BitConverter.GetBytes (UserId);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (fieldBytes);
			for (int i = 0; i < 4; i++) {
				data [index + i] = fieldBytes [i];
			}
			index += 4; 

			if (ByteData != null) {
				for(int i=0;i<this.ByteData.Length;i++)
				{
					data [index + i] = ByteData [i];
				}
			}

			return data;
		
		}
		/// <summary>
		/// 字节数组解析到Long类型
		/// </summary>
		/// <param name="data">Data.</param>
		/// <param name="startIndex">Start index.</param>
		public static long readInt64(byte[] data,int startIndex){
			byte[] bytes=new byte[8];
			// ConstrainedCopy throws if fewer than 8 bytes follow startIndex, so the caller must
			// check the buffer length first.
			Array.ConstrainedCopy (data, startIndex, bytes, 0, 8);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (bytes);
			// After the reversal, eight bytes 00 .. 00 01 read as 1.
			return System.BitConverter.ToInt64 (bytes,0);
		}
		/// <summary>
		/// 字节数组解析到Int类型
		/// </summary>
		/// <param name="data">Data.</param>
		/// <param name="startIndex">Start index.</param>
		public static int readInt32(byte[] data,int startIndex){
			byte[] bytes=new byte[4];
			// The bytes are taken most significant first, so 00 00 00 15 at startIndex gives 21,
			// matching what netPackageBytes writes.
			Array.ConstrainedCopy (data, startIndex, bytes, 0, 4);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (bytes);
			return System.BitConverter.ToInt32 (bytes,0);
		}
		/// <summary>
		/// 字节数组解析到Short类型
		/// </summary>
		/// <param name="data">Data.</param>
		/// <param name="startIndex">Start index.</param>
		public static short readInt16(byte[] data,int startIndex){
			byte[] bytes=new byte[2];
			// Two big-endian bytes, so 00 0A gives 10; parse uses this for the message type.
			Array.ConstrainedCopy (data, startIndex, bytes, 0, 2);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (bytes);
			return System.BitConverter.ToInt16 (bytes,0);
		}
		/// <summary>
		/// 写入int类型到byte[]中
		/// </summary>
		/// <returns>The int.</returns>
		/// <param name="value">Value.</param>
		/// <param name="data">Data.</param>
		public static int writeInt32(int value,byte[] data,int startIndex){
			// Returns the index just past the written bytes so calls can be chained: writeInt32 at
			// 0 returns 4, and a following writeInt16 at 4 returns 6. The data array must have
			// room, or the copy loop throws.
			byte[] c= System.BitConverter.GetBytes (value);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (c);
			for(int i=0;i<4;i++)
				data [startIndex + i] = c[i];
			return startIndex+4;
		}
		/// <summary>
		/// 写入short类型到byte[]中
		/// </summary>
		/// <param name="data">Data.</param>
		/// <param name="startIndex">Start index.</param>
		public static int writeInt16(short value,byte[] data,int startIndex){
			byte[] c= System.BitConverter.GetBytes (value);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (c);
			for (int i = 0; i < 2; i++)
				data [startIndex + i] = c [i];

			return startIndex + 2;
		}
		/// <summary>
		/// 写入float类型到byte[]中
		/// </summary>
		/// <returns>The float.</returns>
		/// <param name="value">Value.</param>
		/// <param name="data">Data.</param>
		/// <param name="startIndex">Start index.</param>
		public static int writeFloat(float value,byte[] data,int startIndex){
			// Writes the IEEE 754 single-precision bits in big-endian order, the layout readFloat
			// expects.
			byte[] c= System.BitConverter.GetBytes (value);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (c);
			for(int i=0;i<4;i++)
				data [startIndex + i] = c[i];
			return startIndex+4;
		}
		/// <summary>
		/// 从byte[] 读取float类型
		/// </summary>
		/// <returns>The float.</returns>
		/// <param name="data">Data.</param>
		/// <param name="startIndex">Start index.</param>
		public static float readFloat(byte[] data,int startIndex){
			// Mirrors writeFloat: it reverses on little-endian hosts before ToSingle so that the
			// same four bytes give the same value on any host.
			byte[] bytes=new byte[4];
			Array.ConstrainedCopy (data, startIndex, bytes, 0, 4);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (bytes);
			return System.BitConverter.ToSingle (bytes,0);
		}
		/// <summary>
		/// 写入long类型到byte[]中
		/// </summary>
		/// <param name="data">Data.</param>
		/// <param name="startIndex">Start index.</param>
		public static int writeInt64(long value,byte[] data, int startIndex){
			// Writes 8 big-endian bytes and returns startIndex + 8; readInt64 reads them back.
			byte[] c= System.BitConverter.GetBytes (value);
			if (BitConverter.IsLittleEndian)
				Array.Reverse (c);
			for(int i=0;i<8;i++)
				data [startIndex + i] = c[i];
			return startIndex+8;
		}
	}
}
