// Stand-in for System.Data.OracleClient, the Oracle client of .NET Framework, which this platform
// lacks and no registry serves: it hands the library's calls on to MariaDB in Oracle mode through
// MySqlConnector. The schema is the login's own, as in Oracle.
using MySqlConnector;

namespace System.Data.OracleClient
{
   public class OracleConnection
   {
      private MySqlConnection connection;

      //--------------------------------------------------------------------------------
      public OracleConnection(string connectString)
      {
         MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(connectString);
         builder.Database = builder.UserID;
         connection = new MySqlConnection(builder.ConnectionString);
      }

      //--------------------------------------------------------------------------------
      public void Open()
      {
         connection.Open();
         MySqlCommand cmd = connection.CreateCommand();
         // Unlike the real OracleConnection.Open, which only opens the session, this stub also
         // runs a statement that switches the MariaDB session to Oracle mode, so SQL behaves as
         // Oracle's only on connections opened through here.
         cmd.CommandText = "SET SESSION sql_mode = 'ORACLE'";
         cmd.ExecuteNonQuery();
      }

      //--------------------------------------------------------------------------------
      public void Close()
      {
         connection.Close();
      }

      //--------------------------------------------------------------------------------
      public OracleCommand CreateCommand()
      {
         return new OracleCommand(connection.CreateCommand());
      }
   }

   public class OracleCommand
   {
      private MySqlCommand command;

      //--------------------------------------------------------------------------------
      internal OracleCommand(MySqlCommand command)
      {
         this.command = command;
      }

      //--------------------------------------------------------------------------------
      public string CommandText
      {
         get { return command.CommandText; }
         set { command.CommandText = value; }
      }

      //--------------------------------------------------------------------------------
      public object ExecuteScalar()
      {
         return command.ExecuteScalar();
      }

      //--------------------------------------------------------------------------------
      public int ExecuteNonQuery()
      {
         return command.ExecuteNonQuery();
      }
   }
}
