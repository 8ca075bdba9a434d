namespace SmoAccess
{
	/// <summary>
	/// Operations for installing and maintaining a database server through SMO. Set the connection
	/// properties, then call ConnectServer before anything that runs SQL.
	/// </summary>
	public interface ISmoAccess
	{
        //---------- property
        // property : instance name
        string InstanceName {get;set;}
        
        // property : login
        string Login {get;set;}
        
        // property : Password
        string Password {get;set;}
        
        // property : service name
        string ServiceName {get;set;}

        // property : DB name
        string DatabaseName {get;set;}
        
        // property : login 
        string AdLogin {get;set;}
    
        // property : Password 
        string AdPassword {get;set;}
        
        // property : version major
        int VersionMajor {get;set;} 
        //-----------------------------
        
        
        //--------------------------------------
        // server
        
        // 公開メソッド : Server接続   
        string ConnectServer();
        
        // 公開メソッド : サービスが起動しているかの確認、起動していなければ起動する
        int IsServiceRunning();
        
        // public method: update list of available sql server
        bool UpdateAvailableSQLServers();
        
        // public method: get number of available sql server
        int GetAvailableSQLServerNumber();
        
        // public method: get name of available of sql server
        string GetAvailableSQLServerName(int index);
        
        // public method: discard list of available sql server
        bool DistAvailableSQLServerList();
        
        // public method:  ログイン追加
        int AddLogin();

        // public method:  DB削除
        bool DropDatabase();
     
        // public method:  set query 
        int AddQuery(string strQry);
     
        // public method:  clear query 
        bool ClearQuery();
       
        // public method:  execute query 
        bool ExecuteNonQuery(int index);
     
        // public method:  execute query with results
        bool ExecuteWithResults(int index);
     
        // public method:  get number of rows returned from results
        int GetColumnNumber();

        // public method:  get string  from each column in each row
        string GetColumnString(int rowIndex, int colIndex);
        
        // public method:  get integer value from each column in each row
        int GetColumnLong(int rowIndex, int columnIndex);

        // 公開メソッド : DBの互換性レベル引き上げ 
        int UpdateDBCmpLv(int nUpdDBCmpLv);

	}
}
