/*
 * Base profile fields that RankUser inherits: userId, nickname, headimg, sex, score and grade.
 */
using System;
using UnityEngine;

namespace EvdeDor.Entites{
	[Serializable]
	public class User
	{
		public int userId;
		public string nickname;
		public string headimg;
		public int sex;
		public int score;
		public int grade;
	}
}
