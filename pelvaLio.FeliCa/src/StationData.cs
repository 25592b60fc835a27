/*
 * Holds one station's lookup result as public fields: names, number, operator details, coordinates
 * and an error message.
 */
namespace pelvaLio.FeliCa
{
	/// <summary>保存されている駅情報を結果データ</summary>
	public struct StationData
	{
		public string stationName;
		public string lineName;
		public string stationNumber;
		public string companyName;
		public string companyFullName;
		public string companyUrl;
		public double latitude;
		public double longitude;
		public string errorMessage;

		/// <summary>
		/// Clear sets every string to empty, not null, and both coordinates to 0.
		/// </summary>
		public void Clear()
		{
			stationName = string.Empty;
			lineName = string.Empty;
			stationNumber = string.Empty;
			companyName = string.Empty;
			companyFullName = string.Empty;
			companyUrl = string.Empty;
			latitude = 0;
			longitude = 0;
			errorMessage = string.Empty;
		}
	}
}
