/*
 * Looks up company, line and stop or station names, and the database version, in a
 * password-protected SQLite file in the working directory. A caller builds the object, calls Open
 * once, makes any number of lookups, and calls Close at the end. Every query shares the one
 * connection held in dbc. Lookups never throw. A failed query returns a cleared StationData with
 * the exception text in errorMessage, and a missing row returns it cleared with no message.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace pelvaLio.FeliCa
{
    public class Sqlite
    {
        // 駅名DBの接続
        static private string strDBConnection = "Data Source=TadoruStn.db";

        /// <summary>
        /// Created once in the constructor and reused by every query; it stays closed until Open
        /// succeeds.
        /// </summary>
        private SQLiteConnection dbc;

        // バス停名SELECT文
        static private string selectBusNameFormat = "SELECT Company.Name, Company.Abbreviation, Company.Url, BusCode.BusLineName, BusCode.BusStationName, BusCode.Number " +
                                      "FROM BusCode INNER JOIN Company ON BusCode.CompanyCode = Company.Code " +
                                      " WHERE (BusLineCode = {0:d}) AND (BusStationCode = {1:d})";
        // 鉄道駅名SELECT文
        static private string selectStationNameFormat = "SELECT Company.Name, Company.Abbreviation, Company.Url, StationCode.LineName, StationCode.StationName, StationCode.Number, StationCode.Latitude, StationCode.Longitude " +
                                      "FROM StationCode INNER JOIN Company ON StationCode.CompanyCode = Company.Code" +
                                      " WHERE (StationCode.AreaCode = {0:d}) AND (StationCode.LineCode = {1:d}) AND (StationCode.StationCode = {2:d})";
        // バージョンSELECT文
        static private string selectVersion = "SELECT Version, [Date] FROM Version";

        // コンストラクタ
        public Sqlite()
        {
            // SQLiteConnectionのインスタンスを作る
            this.dbc = new SQLiteConnection(strDBConnection);
        }

        // 駅名DBを開く
        public bool Open()
        {
            // Any failure returns false instead of throwing, whether the file is missing or the
            // password or open step fails, so callers can go on without station names.
            try
            {
                // Uses the same relative name as the connection string, so both resolve against
                // the current working directory; opening a missing file would otherwise create a
                // new empty database.
                if (File.Exists("TadoruStn.db") == false)
                    return false;
                // The password has to be set before Open so the encrypted file can be read.
                this.dbc.SetPassword("DB_PASSWORD_PLACEHOLDER");
                this.dbc.Open();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        // 駅名DBを閉じる
        public void Close()
        {
            // Ends the shared connection; lookups made afterwards fail and report the exception
            // text in errorMessage.
            this.dbc.Close();
        }

        // バス名を取得
        public StationData GetBusName(ushort lineCode, ushort stationCode)
        {
            // Declared outside the try so the finally block can close the reader even when
            // ExecuteReader or a column read throws.
            SQLiteDataReader reader = null;
            StationData ret = new StationData();

            // Cleared first, so a missing row and a failure both return a record in its reset
            // state.
            ret.Clear();
            try
            {
                string queryString = string.Format(selectBusNameFormat, lineCode, stationCode);
                SQLiteCommand sqlCommand = new SQLiteCommand(queryString, this.dbc);
                reader = sqlCommand.ExecuteReader();
                // Only the first matching row is used; any further rows with the same codes are
                // ignored.
                if (reader.Read() == true)
                {
                    // NULL columns become empty strings so callers can use the text fields without
                    // null checks.
                    ret.companyFullName = (reader.IsDBNull(0)) ? String.Empty : reader.GetString(0);
                    ret.companyName = (reader.IsDBNull(1)) ? String.Empty : reader.GetString(1);
                    ret.companyUrl = (reader.IsDBNull(2)) ? String.Empty : reader.GetString(2);
                    ret.lineName = (reader.IsDBNull(3)) ? String.Empty : reader.GetString(3);
                    ret.stationName = (reader.IsDBNull(4)) ? String.Empty : reader.GetString(4);
                    ret.stationNumber = (reader.IsDBNull(5)) ? String.Empty : reader.GetString(5);
                }
            }
            catch (Exception e)
            {
                // The exception text is returned rather than thrown, so one failed lookup does not
                // stop a whole history listing.
                ret.errorMessage = e.Message;
                return ret;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return ret;
        }

        // 駅名を取得
        public StationData GetStationName(ushort areaCode, ushort lineCode, ushort stationCode)
        {
            SQLiteDataReader reader = null;
            StationData ret = new StationData();

            ret.Clear();
            try
            {
                // Area, line and station codes together select one railway station; ItLuluca
                // passes area 1 with one-byte line and station codes.
                string queryString = string.Format(selectStationNameFormat, areaCode, lineCode, stationCode);
                SQLiteCommand sqlCommand = new SQLiteCommand(queryString, this.dbc);
                reader = sqlCommand.ExecuteReader();
                if (reader.Read() == true)
                {
                    ret.companyFullName = (reader.IsDBNull(0)) ? String.Empty : reader.GetString(0);
                    ret.companyName = (reader.IsDBNull(1)) ? String.Empty : reader.GetString(1);
                    ret.companyUrl = (reader.IsDBNull(2)) ? String.Empty : reader.GetString(2);
                    ret.lineName = (reader.IsDBNull(3)) ? String.Empty : reader.GetString(3);
                    ret.stationName = (reader.IsDBNull(4)) ? String.Empty : reader.GetString(4);
                    ret.stationNumber = (reader.IsDBNull(5)) ? String.Empty : reader.GetString(5);
                    // Missing coordinates become 0, so a latitude and longitude of 0 means no
                    // position is stored.
                    ret.latitude = (reader.IsDBNull(6)) ? 0 : reader.GetDouble(6);
                    ret.longitude = (reader.IsDBNull(7)) ? 0 : reader.GetDouble(7);
                }
            }
            catch (Exception e)
            {
                ret.errorMessage = e.Message;
                return ret;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return ret;
        }

        // バージョン文字列を取得
        public string GetVersionString()
        {
            string ret;
            SQLiteCommand sqlCommand;
            SQLiteDataReader reader;

            // Only building and running the query are guarded here; a failure at that point, such
            // as an unopened connection, yields an empty string.
            try
            {
                sqlCommand = new SQLiteCommand(selectVersion, this.dbc);
                reader = sqlCommand.ExecuteReader();
            }
            catch (Exception)
            {
                return String.Empty;
            }
            // The result of Read is not checked; the first row of the Version table is used.
            reader.Read();
            // A NULL version or date gives the not-connected text instead of a version string.
            if ((reader.IsDBNull(0) == true) || (reader.IsDBNull(1) == true))
                ret = "駅DB未接続";
            else
            {
                try
                {
                    // Formats the version number followed by the date as eight digits yyyyMMdd in
                    // parentheses, so version 12 gives "12(" then the eight date digits and ")".
                    ret = string.Format("{0:d}({1:s})",
                            reader.GetInt32(0), reader.GetDateTime(1).ToString("yyyyMMdd"));
                }
                catch (Exception)
                {
                    // A value that cannot be read as an integer or a date yields a fixed text with
                    // dashes in place of the date.
                    ret = "XX(--------)";
                }
            }
            reader.Close();

            return ret;
        }
    }
}
