using System;

namespace sealClient.pojo
{
    class CertInfoEntity
    {

		private String CertData;

		private String CertSn;

		private String KeyNo;

		private String SubjectName;

		private String UserId;

		private String CertType;

		private DateTime DtStartDate;

		private DateTime DtEndDate;

		public String certData
		{
			get { return CertData; }
			set { CertData = value; }
		}

		public String certSn
		{
			get { return CertSn; }
			set { CertSn = value; }
		}

		public String keyNo
		{
			get { return KeyNo; }
			set { KeyNo = value; }
		}

		public String subjectName
		{
			get { return SubjectName; }
			set { SubjectName = value; }
		}

		public String userId
		{
			get { return UserId; }
			set { UserId = value; }
		}

		public String certType
		{
			get { return CertType; }
			set { CertType = value; }
		}

		public DateTime dtStartDate
		{
			get { return DtStartDate; }
			set { DtStartDate = value; }
		}

		public DateTime dtEndDate
		{
			get { return DtEndDate; }
			set { DtEndDate = value; }
		}
	}
}
