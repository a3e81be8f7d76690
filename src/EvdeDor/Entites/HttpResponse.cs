/*
 * Generic serializable wrapper whose data field holds a payload of type T.
 */
using System;

namespace EvdeDor.Entites{
	//web服务器的回复
	[Serializable]
	public class HttpResponse<T>
	{
		public T data;
	}
}
