/*
 * Generic reply wrapper that pairs a status code with a typed data payload.
 */
using System;
using UnityEngine;

namespace EvdeDor.Entites{
	[Serializable]
	public class ResponseData<T>
	{
		public int status; //状态码 0表示正确 非0表示错误
		public T data;
	}
}
