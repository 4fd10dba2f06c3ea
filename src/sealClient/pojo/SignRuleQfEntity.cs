/*
 * Holds one signing rule's page range, two percentages, seal type, seal data, Base64 text, login
 * id and form as plain get/set properties, with no checks or defaults beyond zero and null.
 */
using System;

namespace sealClient.pojo
{
    class SignRuleQfEntity
    {

		/// <summary>
		/// Nothing compares this with EndPage, so an inverted page range is stored as given.
		/// </summary>
		private int StartPage;

		private int EndPage;

		private double HeightPercent;


		private double FirstPercent;

		private int SealType;

		private String SealData;

		private String SealBase64;

		private String LoginId;

		private String SealForm;
		/// <summary>
		/// Every property only reads or writes its private field of the same name, without
		/// conversion.
		/// </summary>
		public String sealForm
		{
			get { return SealForm; }
			set { SealForm = value; }
		}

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

		public double heightPercent
		{
			get { return HeightPercent; }
			set { HeightPercent = value; }
		}

		public double firstPercent
		{
			get { return FirstPercent; }
			set { FirstPercent = value; }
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

	}
}
