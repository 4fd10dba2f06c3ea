using System;
using Newtonsoft.Json.Linq;

namespace sealClient.pojo
{
    class QrUserEntity
    {

		private String UserId;

		private String Platform;

		private String Appkey;

		private long OverTime;

		private JObject ReturnValue;

		private JObject UserSeals;

		public String userId
		{
			get { return UserId; }
			set { UserId = value; }
		}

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

		public long overTime
		{
			get { return OverTime; }
			set { OverTime = value; }
		}

		public JObject returnValue
		{
			get { return ReturnValue; }
			set { ReturnValue = value; }
		}

		public JObject userSeals
		{
			get { return UserSeals; }
			set { UserSeals = value; }
		}
	}
}
