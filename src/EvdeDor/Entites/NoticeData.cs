/*
 * Serializable holder for a single string field, content.
 */
using System;

namespace EvdeDor.Entites{
	//公告
	[Serializable]
	public class NoticeData
	{
		public string content;
	}
}
