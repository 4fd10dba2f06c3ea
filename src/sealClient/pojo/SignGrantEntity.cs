using System;
using Newtonsoft.Json.Linq;
using sealClient.utils;

namespace sealClient.pojo
{
    class SignGrantEntity
    {

		private String Platform;

		private String Appkey;

		private JObject ReturnValue;

		private long Remainder;

		private long OverTime;

		public String platform
		{
			get { return Platform; }
			set { Platform = value; }
		}

		public String appkey
		{
			get { return Appkey; }
			set { Appkey = value; }
		}

		public JObject returnValue
		{
			get { return ReturnValue; }
			set { ReturnValue = value; }
		}

		public long remainder
		{
			get { return Remainder; }
			set { Remainder = value; }
		}

		public long overTime
		{
			get { return OverTime; }
			set { OverTime = value; }
		}

		/// <summary>
		/// 授权是否可用：剩余次数大于0，或未到过期时间
		/// </summary>
		public bool checkGrant()
		{
			return Remainder > 0 || OverTime > Util.getNowTimeStamp();
		}

		/// <summary>
		/// 记录一次签署，按次数授权时扣减一次
		/// </summary>
		public void recordSign()
		{
			if (Remainder > 0)
			{
				Remainder--;
			}
		}

	}
}
