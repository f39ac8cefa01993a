/*
 * Holds the settings for one data source and builds its connection string. Type picks the format
 * used by Conn_Str: Sql uses server, database, user and password, and Odbc uses DSN, user and
 * password. Unknown, the constructor's default, yields an empty string. Msg carries the last
 * connection error text set by SqlDbProvider.TestConnection.
 */
using System;

namespace LogForwarder.DataProvider
{
    public class dbConnectInfo
    {
        /// <summary>
        /// With Server_name "srv", Db_name "logs", Uid "u" and Pwd "p", Conn_Str gives "Data
        /// Source=srv; Initial Catalog=logs; User Id=u; Password=p;".
        /// </summary>
        const string SQL_CONN_STR_FORMAT = "Data Source={0}; Initial Catalog={1}; User Id={2}; Password={3};";
        const string ODBC_CONN_STR_FORMAT = "dsn={0}; UID={1}; PWD={2};";

        dbType _type;
        string _uid;
        string _pwd;
        string _dsn;
        string _msg;

        /* Sql DB */
        string _server_name;
        string _db_name;

        public dbType Type
        {
            get { return _type; }
            set { _type = value; }
        }
        public string Uid
        {
            get { return _uid; }
            set { _uid = value; }
        }
        public string Pwd
        {
            get { return _pwd; }
            set { _pwd = value; }
        }
        public string Dsn
        {
            get { return _dsn; }
            set { _dsn = value; }
        }
        public string Msg
        {
            get { return _msg; }
            set { _msg = value; }
        }
        public string Server_name
        {
            get { return _server_name; }
            set { _server_name = value; }
        }
        public string Db_name
        {
            get { return _db_name; }
            set { _db_name = value; }
        }
        /// <summary>
        /// Built afresh on every read, so it follows any later property changes.
        /// </summary>
        public string Conn_Str
        {
            get
            {
                if (_type == dbType.Sql)
                    return string.Format(SQL_CONN_STR_FORMAT, _server_name, _db_name, _uid, _pwd);
                else if (_type == dbType.Odbc)
                {
                    return string.Format(ODBC_CONN_STR_FORMAT, _dsn, _uid, _pwd);
                }
                else
                    return "";
            }

        }

        public dbConnectInfo()
        {
            _type = dbType.Unknown;
        }
    }
}
