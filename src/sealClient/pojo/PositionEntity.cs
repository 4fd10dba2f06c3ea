using System;

namespace sealClient.pojo
{
    class PositionEntity
    {

		private int Page;

		private double PosX;

		private double PosY;

		public int page
		{
			get { return Page; }
			set { Page = value; }
		}

		public double posX
		{
			get { return PosX; }
			set { PosX = value; }
		}

		public double posY
		{
			get { return PosY; }
			set { PosY = value; }
		}
	}
}
