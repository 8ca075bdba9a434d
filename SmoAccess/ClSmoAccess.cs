/*
 * Wraps SQL Server Management Objects to connect to one instance with SQL authentication, check
 * and start its Windows service, list servers visible on the network, create a sysadmin login,
 * drop a database, run queued queries and raise a database's compatibility level. Callers set the
 * properties first and then call ConnectServer, which stores the ServerConnection and Server that
 * AddLogin, DropDatabase, the query methods and UpdateDBCmpLv all use. Queries are queued in a
 * string list and run by index against the database named by DatabaseName. ExecuteWithResults
 * replaces a shared DataSet that the GetColumn methods read.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Wmi;
using Microsoft.SqlServer.Management.Common;

namespace SmoAccess
{
    public class ClSmoAccess : ISmoAccess
    {
        //--- property
        public string InstanceName {
            get { return l_InstanceName; }
            set { l_InstanceName = value;  }
        }

        public string Login {
            get { return l_Login;  }
            set { l_Login = value;  }
        }
        
        public string Password {
            get { return l_Password;  }
            set { l_Password = value;  }
        }
        
        public string AdLogin {
            get { return l_AdLogin;  }
            set { l_AdLogin = value;  }
        }

        public string AdPassword {
            get { return l_AdPassword;  }
            set { l_AdPassword = value;  }        
        }

        public string ServiceName {
            get { return l_ServiceName; }
            // The setter prepends "MSSQL$", so the getter returns the prefixed form: setting
            // "SQLEXPRESS" stores "MSSQL$SQLEXPRESS", which IsServiceRunning uses as the key into
            // the WMI service collection.
            set { l_ServiceName = "MSSQL$" + value; }
        }

        public string DatabaseName {
            get { return l_DatabaseName;  }
            set { l_DatabaseName = value;  }
        }

        public int VersionMajor {
            get { return l_VersionMajor; }
            set { l_VersionMajor = value; }
        }
                
        //------------------- private constant --------------
        const int _SQL_RUNNING_WAIT_PERIOD_MILLISECOND = 100;   // 0.1秒
        /// <summary>
        /// Dividing this by the 100 ms period gives at most 200 polls in IsServiceRunning, about 20
        /// seconds of waiting for the Running state.
        /// </summary>
        const int _SQL_RUNNING_WAIT_MAX_MILLISECOND = 20000;    //20秒
        const int _SQL_RUNNING_WAIT_AFTER_MILLISECOND = 1000;   // 1秒

        //------------------- private --------------
        private string l_InstanceName;
        private string l_Login;
        private string l_Password; 
        private string l_AdLogin;
        private string l_AdPassword;
        private string l_ServiceName;
        private string l_DatabaseName;
        /// <summary>
        /// Filled by ConnectServer from the connected server, so it holds 0 until a connection
        /// succeeds.
        /// </summary>
        private int    l_VersionMajor;

        private Server l_srv;
        private ServerConnection l_con;
        private StringCollection l_qry;
        private DataSet l_ds;
        private StringCollection l_avlsvr;
        /// <summary>
        /// Reset and incremented only by UpdateAvailableSQLServers and read by
        /// GetAvailableSQLServerNumber.
        /// </summary>
        private int l_avlsvrcnt;
        
        //------------------------ public method -------------------
        public ClSmoAccess()
        {
            l_qry = new StringCollection();
            l_avlsvrcnt = 0;
            l_avlsvr = new StringCollection();
            l_ds = new DataSet();
        }

        //-----------------
        public string ConnectServer()
        {
            string versionString;

            try {
            	l_con = new ServerConnection();
            	l_con.ServerInstance = l_InstanceName;	// 127.0.0.1\SQLEXPRESS
                // False selects SQL Server authentication, so Login and Password are sent rather
                // than the Windows identity of the process.
                l_con.LoginSecure = false;
                l_con.Login = l_Login;
                l_con.Password = l_Password;
                l_srv = new Server(l_con);
                // Reading from the Server is what makes SMO open the connection, so a bad instance
                // name or credentials surface on these reads rather than at construction.
                l_VersionMajor = l_srv.VersionMajor;
                versionString = l_srv.Information.Version.ToString();
            }
            catch(ConnectionFailureException e){
                throw e;
            }
            
            return versionString;
        }
        
        //-----------------
        public int IsServiceRunning()
        {
            ManagedComputer  managedComputer = new ManagedComputer();
            Service service = managedComputer.Services[l_ServiceName];
            
            // Refreshes with no delay until the service leaves every pending state, so the
            // branches below act on a settled state.
            do {
                service.Refresh();
            } while(service.ServiceState == ServiceState.PausePending ||
                    service.ServiceState == ServiceState.StartPending ||
                    service.ServiceState == ServiceState.StopPending ||
                    service.ServiceState == ServiceState.ContinuePending);
                    
            // Running returns 0 and Unknown returns -2 at once. Stopped is started and Paused is
            // resumed, and both go on to the wait loop. Any other state returns -2.
            if(service.ServiceState == ServiceState.Running  ||
                service.ServiceState == ServiceState.Unknown)
            {
                return _GetReturnCodeForIsServiceRunning(service.ServiceState);
            }
            else if(service.ServiceState == ServiceState.Stopped)
            {
                 service.Start();
            }
            else if(service.ServiceState == ServiceState.Paused)
            {
                service.Resume();
            }
            else
            {
                return _GetReturnCodeForIsServiceRunning(ServiceState.Unknown);
            }
            
            service.Refresh();
            // Polls every 100 ms until Running or 200 polls pass, then always sleeps another
            // second. The final state is mapped, so a service still in StartPending returns -2.
            for(int i = 0; (service.ServiceState != ServiceState.Running) && 
                         (i < (_SQL_RUNNING_WAIT_MAX_MILLISECOND / _SQL_RUNNING_WAIT_PERIOD_MILLISECOND)); i++)
            {
                System.Threading.Thread.Sleep(_SQL_RUNNING_WAIT_PERIOD_MILLISECOND);
                service.Refresh();
            }
            System.Threading.Thread.Sleep(_SQL_RUNNING_WAIT_AFTER_MILLISECOND);
            
            return _GetReturnCodeForIsServiceRunning(service.ServiceState);
        }
        
        //-----------------
        private int _GetReturnCodeForIsServiceRunning(ServiceState serviceState)
        {
            // -2 is the default for Unknown and for every state without its own case, including
            // ContinuePending, PausePending, StartPending and StopPending. Only Stopped or Paused
            // gives -1, and only Running gives 0.
            int returnCode = -2;
            switch(serviceState)
            {
                case ServiceState.Stopped :
                case ServiceState.Paused :
                    returnCode = -1;
                    break;
                case ServiceState.Running :
                    returnCode = 0;
                    break;
                case ServiceState.Unknown :
                    returnCode = -2;
                    break;
                case ServiceState.ContinuePending :
                    break;
                case ServiceState.PausePending :
                    break;
            }
            return returnCode;
        }

        //------------------------ public method -------------------
        public bool UpdateAvailableSQLServers()
        {
            l_avlsvrcnt = 0;
            string servername;

            l_avlsvr.Clear();

            // Passing false asks SMO for servers across the network, not only local ones. The
            // empty filter keeps every row, and the sort orders them by server name.
            DataTable svrTbl = SmoApplication.EnumAvailableSqlServers(false);
            DataRow[] rowArray = svrTbl.Select("", "Server Asc");

	        foreach (DataRow r in rowArray) 
            {
                servername = r["Server"].ToString();
                // The length check also covers DBNull, whose string form is empty. Server "HOST"
                // with Instance "SQLEXPRESS" becomes "HOST\SQLEXPRESS", the same form as
                // InstanceName. A default instance stays "HOST".
                if(r["Instance"] != null && r["Instance"].ToString().Length > 0)
                {
                    servername += "\\" + r["Instance"].ToString();
                }
		        l_avlsvr.Add(servername);
                l_avlsvrcnt += 1; 
            }
	            
            return true;
        }

        //-----------------
        public int GetAvailableSQLServerNumber()
        {
            return l_avlsvrcnt;
        }
        
        //-----------------
        public string GetAvailableSQLServerName(int index)
        {
            // StringCollection throws ArgumentOutOfRangeException for an index outside 0 to
            // Count-1.
            return l_avlsvr[index];
        }

        //-----------------
        public bool DistAvailableSQLServerList()
        {
            l_avlsvr.Clear();
            return true;
        }

        //-----------------
        public int AddLogin()
        {
            string qry;

            try{
            	// Both statements run on the connection from ConnectServer. The login name is
            	// bracket-quoted and the password becomes an N'' literal with its quotes doubled.
            	// If the role step fails, the login already exists.
            	qry = "CREATE LOGIN " + _QuoteIdentifier(l_AdLogin) + " WITH PASSWORD = N'" + _EscapeLiteral(l_AdPassword) + "'";
            	l_con.ExecuteNonQuery(qry);

                qry = "sp_addsrvrolemember N'" + _EscapeLiteral(l_AdLogin) + "', 'sysadmin'";
                l_con.ExecuteNonQuery(qry);
            }
            catch(Exception e){
                throw e;
            }

            return 0;
        }    

        //-----------------
        private static string _QuoteIdentifier(string name)
        {
            // "a]b" becomes "[a]]b]" and null becomes "[]", so a closing bracket in the name
            // cannot end the identifier early.
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        //-----------------
        private static string _EscapeLiteral(string value)
        {
            // "O'Neil" becomes "O''Neil" for use inside a single-quoted literal. Null becomes an
            // empty string.
            return (value ?? string.Empty).Replace("'", "''");
        }
        
        //-----------------
        public bool DropDatabase()
        {
            try{
                // Looks the database up by DatabaseName on the Server created by ConnectServer.
                Database db = l_srv.Databases[l_DatabaseName];
                db.Drop();
            }
            catch(Exception e){
                throw e;
            }
            return true;
        }

        //-----------------
        public int AddQuery(string strQry)
        {
            int iret = -1;
            
            try{
                // StringCollection.Add returns the new item's index: the first query gets 0, the
                // next gets 1, and so on. Callers pass this index to ExecuteNonQuery or
                // ExecuteWithResults. A duplicate string gets its own new index.
                iret = l_qry.Add(strQry);
            }catch(Exception e){
                throw e;
            }
            return iret;
        }

        //-----------------
        public bool ClearQuery()
        {
            l_qry.Clear();
            return true;
        }

        //-----------------
        public bool ExecuteNonQuery(int index)
        {
            try{
                Database db = l_srv.Databases[l_DatabaseName];
                db.ExecuteNonQuery(l_qry[index]);
            }
            catch(Exception e){
                throw e;
            }

            return true;
        }

        //-----------------
        public bool ExecuteWithResults(int index)
        {
            try{
                // The old results are cleared first and then the DataSet is replaced, so the
                // GetColumn methods only ever see the latest query's results.
                l_ds.Clear();
                Database db = l_srv.Databases[l_DatabaseName];
                l_ds = db.ExecuteWithResults(l_qry[index]);
            }
            catch(Exception e){
                throw e;
            }

            return true;
        }
        
        //-----------------
        public int GetColumnNumber()
        {
            // Only the first result table is used, so later result sets from a batch are ignored.
            DataTable tbl = l_ds.Tables[0];
            return tbl.Rows.Count;
        }

        //-----------------
        public string GetColumnString(int rowIndex, int colIndex)
        {
            DataTable tbl = l_ds.Tables[0];
            DataRow row = tbl.Rows[rowIndex];

            return row[colIndex].ToString();
        }

        //-----------------
        public int GetColumnLong(int rowIndex, int columnIndex)
        {
            DataTable tbl = l_ds.Tables[0];
            DataRow row =  tbl.Rows[rowIndex];
            // The cast unboxes, so it succeeds only when the cell holds an int. A bigint, smallint
            // or DBNull cell throws InvalidCastException.
            return (int)row[columnIndex];
        }


        //-----
        public int UpdateDBCmpLv(int nUpdDBCmpLv)
        {
            try {
                Database db = l_srv.Databases[l_DatabaseName];

                // Only 90, 100 and 110 are mapped. Any other value, such as 80 or 120, stays at
                // Version80.
                CompatibilityLevel cmpLv = CompatibilityLevel.Version80;
            
                if( nUpdDBCmpLv == 90 ){
                    cmpLv = CompatibilityLevel.Version90;
                }else if( nUpdDBCmpLv == 100 ){
                    cmpLv = CompatibilityLevel.Version100;
                }else if( nUpdDBCmpLv == 110 ){
                    cmpLv = CompatibilityLevel.Version110;
                }
                
                // The level is only ever raised. For a database at Version100, a request for 90
                // returns 1 and leaves it unchanged. The method returns 0 after raising the level,
                // 1 when it is already at or above the target, and -1 when any exception is
                // caught.
                if( db.CompatibilityLevel < cmpLv ){
                	db.CompatibilityLevel = cmpLv;
                	db.Alter();
                }else{
                	return 1;
                }
            }
            catch{
                return(-1);
            }
            return 0;
        }

    }
}
