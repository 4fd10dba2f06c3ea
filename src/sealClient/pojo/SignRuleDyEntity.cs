using System;

namespace sealClient.pojo
{
    class SignRuleDyEntity
    {

		private int StartPage;

		private int EndPage;

		private double Left;

		private double Top;

		private int SealType;

		private String SealData;

		private String SealBase64;

		private String LoginId;

		private String SealForm;

		public int startPage
		{
			get { return StartPage; }
			set { StartPage = value; }
		}

		public int endPage
		{
			get { return EndPage; }
			set { EndPage = value; }
		}

		public double left
		{
			get { return Left; }
			set { Left = value; }
		}

		public double top
		{
			get { return Top; }
			set { Top = value; }
		}

		public int sealType
		{
			get { return SealType; }
			set { SealType = value; }
		}

		public String sealData
		{
			get { return SealData; }
			set { SealData = value; }
		}

		public String sealBase64
		{
			get { return SealBase64; }
			set { SealBase64 = value; }
		}

		public String loginId
		{
			get { return LoginId; }
			set { LoginId = value; }
		}

		public String sealForm
		{
			get { return SealForm; }
			set { SealForm = value; }
		}
	}
}
