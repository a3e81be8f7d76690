/*
 * Byte widths of packed int and float fields; both are four.
 */
namespace EvdeDor.Entites{
	//网络字节长度
	public static class NetByteArray{
		public const int INT_SIZE = 4;
		public const int FLOAT_SIZE = 4;
	}
}
