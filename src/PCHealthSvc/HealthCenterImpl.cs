namespace Intel.SBA.PCHealthCenter.Service
{
	using System;
	using Intel.SBA.Common;

	static class HealthCenterImpl
	{
		///<summary>The application id that PC Health Center adds its messages under</summary>
		public static Guid ApplicationId
		{
			get { return GlobalApplicationInfo.PcHealthGuid; }
		}
	}
}
