/*
 * Looks up bus stop names, railway station names and a version stamp in a password-protected Jet
 * database file, using one OleDb connection per instance. A caller must get true from MdbOpen
 * before any lookup and should call MdbClose when done. Each lookup formats its numeric codes into
 * a SQL query and copies the first matching row into ref outputs. It reports a failed query by
 * returning false or an empty string.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace pelvaLio.FeliCa
{
	public class Mdb
	{
		private static string strDBConnection = "Provider=Microsoft.Jet.OLEDB.4.0;" +
													"Data Source=TadoruStn.mdb;" +
													"Jet OLEDB:Database Password=YOUR_DB_PASSWORD";
		private static string selectBusNameFormat = "SELECT BusCode.BusStationName, BusCode.BusCompanyName " +
													 "FROM BusCode " +
													 "WHERE (((BusCode.BusLineCode)={0:d}) AND ((BusCode.BusStationCode)={1:d}));";
		private static string selectStationNameFormat = "SELECT StationCode.StationName, StationCode.LineName, StationCode.CompanyName, StationCode.Latitude, StationCode.Longitude " +
														 "FROM StationCode " +
														 "WHERE (((StationCode.AreaCode)={0:d}) AND ((StationCode.LineCode)={1:d}) AND ((StationCode.StationCode)={2:d}));";

		private static string selectVersion = "SELECT Version.Version, Version.Date " +
											  "FROM Version;";

		/// <summary>
		/// Created unopened by the constructor and shared by every query, so MdbOpen must succeed
		/// first.
		/// </summary>
		private OleDbConnection dbc;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public Mdb()
		{
			this.dbc = new OleDbConnection( strDBConnection );
		}

		/// <summary>
		/// データベースを開く
		/// </summary>
		public bool MdbOpen()
		{
			// Any exception from Open, such as a missing file or provider, becomes a false return
			// instead of propagating.
			try
			{
				dbc.Open();
			}
			catch( Exception )
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// データベースを閉じる
		/// </summary>
		public void MdbClose()
		{
			dbc.Close();
		}

		/// <summary>
		/// バス路線・停留所名を取得
		/// </summary>
		/// <param name="lineCode">路線コード</param>
		/// <param name="stationCode">停留所コード</param>
		/// <param name="stationName">停留所名 (出力)</param>
		/// <param name="lineName">路線名 (出力) 常に空白</param>
		/// <param name="companyName">会社名 (出力)</param>
		public bool GetBusName( ushort lineCode,
								ushort stationCode,
								ref string stationName,
								ref string lineName,
								ref string companyName )
		{
			OleDbCommand	dbComm;
			OleDbDataReader	dbReader;

			try
			{
				string queryString =
					string.Format( selectBusNameFormat, lineCode, stationCode );

				dbComm = new OleDbCommand ( queryString, dbc );
				dbReader = dbComm.ExecuteReader ();
			}
			catch( Exception )
			{
				return false;
			}

			// The break keeps only the first row. If no row matches, the ref arguments keep the
			// caller's values and true is still returned.
			while( dbReader.Read() )
			{
				stationName = dbReader.GetString( 0 );
				// The bus table query selects no line name, so the output is cleared rather than
				// left unchanged.
				lineName = string.Empty;
				companyName = dbReader.GetString( 1 );

				break;
			}
			dbReader.Close();

			return true;
		}

		/// <summary>
		/// 鉄道駅名を取得
		/// </summary>
		/// <param name="areaCode">エリアコード</param>
		/// <param name="lineCode">路線コード</param>
		/// <param name="stationCode">駅コード</param>
		/// <param name="stationName">駅名 (出力)</param>
		/// <param name="lineName">路線名 (出力)</param>
		/// <param name="companyName">会社名 (出力)</param>
		public bool GetStationName( ushort areaCode,
									ushort lineCode,
									ushort stationCode,
									ref string stationName,
									ref string lineName,
									ref string companyName )
		{
			OleDbCommand	dbComm;
			OleDbDataReader	dbReader;

			try
			{
				string queryString = string.Format( selectStationNameFormat,
													areaCode,
													lineCode,
													stationCode );

				dbComm = new OleDbCommand ( queryString, dbc );
				dbReader = dbComm.ExecuteReader ();
			}
			catch( Exception )
			{
				return false;
			}

			// Only the first three columns are read. Latitude and Longitude are selected but
			// ignored.
			while( dbReader.Read() )
			{
				stationName = dbReader.GetString( 0 );
				lineName = dbReader.GetString( 1 );
				companyName = dbReader.GetString( 2 );

				// 経度緯度は取得しない

				break;
			}
			dbReader.Close();

			return true;
		}

		// DBバージョンを文字列で取得
		public string GetVersionString()
		{
			OleDbCommand	dbComm;
			OleDbDataReader	dbReader;

			try
			{
				dbComm = new OleDbCommand ( selectVersion, dbc );
				dbReader = dbComm.ExecuteReader ();
			}
			catch( Exception )
			{
				// An empty string is the only sign that the query could not run.
				return string.Empty;
			}

			// The first row gives the output: version 3 yields "3(" then eight yyyyMMdd date
			// digits and ")".
			dbReader.Read();
			string returnStr = string.Format( "{0:d}({1:s})",
											  dbReader.GetInt32( 0 ),
											  dbReader.GetDateTime( 1 ).ToString("yyyyMMdd") );
			dbReader.Close();

			return returnStr;
		}
	}
}
