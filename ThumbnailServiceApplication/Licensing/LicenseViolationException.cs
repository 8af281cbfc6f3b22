using System;

namespace ThumbnailServiceApplication.Licensing {
	/// <summary>
	/// Exception that is thrown if the license is not valid.
	/// </summary>
	public class LicenseViolationException : Exception {
		public LicenseInfo LicenseInfo { get; private set; }
	   
		#region Constructor

		/// <summary>
		/// Creates an instance of LicenseViolationException class.
		/// </summary>
		/// <param name="info">License information.</param>
		public LicenseViolationException(LicenseInfo info)
			: base(string.Format("License information is wrong. Reason: {0}", GetReasonString(info))) 
		{
			LicenseInfo = info;
		}
		#endregion

		#region Private methods

		private static string GetReasonString(LicenseInfo info)
		{
			// A reason is given only when Violation is true; a null info yields "Unknown".
			if (info == null || !info.Violation)
			{
				return "Unknown";
			}

			switch (info.Type)
			{
				case LicenseType.None:
				case LicenseType.Trial:
					return "Trial expired.";
				case LicenseType.Server:
					return "Count of licenses less than count of servers where application was deployed.";
				case LicenseType.Multiple:
					return "Multiple license types.";
				default:
					return "Unknown";
			}
		}
		#endregion
	}
}
