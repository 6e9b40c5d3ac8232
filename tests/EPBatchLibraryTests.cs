/*
 * Drives the configuration and batch tracking singletons end to end. Settings files are written
 * into a run folder, the singletons are initialized from them, and the results are checked on
 * disk, in captured console output and by querying the database directly. The static constructor
 * prepares the folder and makes it current before any test runs, so relative files such as
 * EKBCS.xml land there too. The singletons keep whichever settings file was loaded last, so a test
 * that needs the database credentials reloads EPBatchFacility.xml itself.
 */
using System;
using System.Data.OracleClient;
using System.IO;
using System.Xml;
using Xunit;

namespace FenlaTo
{
   // The managers are singletons, so the tests stand in one class and run one at a time, in a folder
   // whose EPBatchFacility.xml is the one that BatchTrackManager.Instance loads. They need the database
   // that `stubs/start-db batch batch` starts.
   public class EPBatchLibraryTests
   {
      private static string folder = Path.Combine(AppContext.BaseDirectory, "run");

      //--------------------------------------------------------------------------------
      static EPBatchLibraryTests()
      {
         Directory.CreateDirectory(folder);
         WriteSettings(Path.Combine(folder, "EPBatchFacility.xml"), "batch", "batch");
         // Set after the settings file is written and before any singleton is touched, since the
         // stubbed EKBCS helper and the tests' relative paths resolve against the current folder.
         Environment.CurrentDirectory = folder;
      }

      //--------------------------------------------------------------------------------
      private static void WriteSettings(string path, string id, string password)
      {
         // The id and password go in as raw text, so they must hold no XML markup characters.
         // Encoding None marks the password as plain, which the configuration manager encrypts on
         // load.
         File.WriteAllText(path, "<EPBatchFacility><Credentials><Credential><ID>" + id + "</ID><Password>" +
            password + "</Password><Encoding>None</Encoding></Credential></Credentials></EPBatchFacility>");
      }

      //--------------------------------------------------------------------------------
      private static string Printed(Action action)
      {
         TextWriter console = Console.Out;
         StringWriter output = new StringWriter();
         Console.SetOut(output);
         try
         {
            action();
         }
         finally
         {
            // Restored in finally so a throwing action cannot leave later tests writing into this
            // buffer; in that case the exception propagates and nothing is returned.
            Console.SetOut(console);
         }
         return output.ToString();
      }

      //--------------------------------------------------------------------------------
      private static object Query(string sql)
      {
         // Each call opens its own connection as batch/batch, independent of whatever credentials
         // the singletons hold.
         OracleConnection dbConnection = new OracleConnection("Data Source=127.0.0.1;User ID=batch;Password=batch");
         dbConnection.Open();
         OracleCommand cmd = dbConnection.CreateCommand();
         cmd.CommandText = sql;
         object o = cmd.ExecuteScalar();
         dbConnection.Close();
         return o;
      }

      //--------------------------------------------------------------------------------
      [Fact]
      public void InitializeEncryptsPlainPasswordsInPlace()
      {
         string path = Path.Combine(folder, "plain.xml");
         WriteSettings(path, "planner", "secret");
         ConfigurationManager.Instance.Initialize(path);
         XmlDocument rewritten = new XmlDocument();
         rewritten.Load(path);
         string cipher = rewritten.SelectSingleNode("//Password").InnerText;
         Assert.Equal("AES", rewritten.SelectSingleNode("//Encoding").InnerText);
         Assert.NotEqual("secret", cipher);

         // a fresh load decrypts it, and leaves the password that is AES already as it is
         ConfigurationManager.Instance.Initialize(path);
         Assert.Equal("secret", ConfigurationManager.Instance.PasswordForKey("planner"));
         // The cipher written by the first load is still in the file, so an AES password is not
         // encrypted a second time.
         Assert.Contains(cipher, File.ReadAllText(path));

         string missing = Path.Combine(folder, "missing.xml");
         // A missing file is reported on the console rather than thrown, which is why Printed can
         // return the message.
         Assert.Equal("Configuration file does not exist: " + missing + Environment.NewLine,
            Printed(() => ConfigurationManager.Instance.Initialize(missing)));
      }

      //--------------------------------------------------------------------------------
      [Fact]
      public void InitializeCreatesTheTrackingTablesOnce()
      {
         Query("DROP TABLE IF EXISTS batch_proctrack, batch_tasktrack");
         BatchTrackManager manager = BatchTrackManager.Instance;
         string settings = Path.Combine(folder, "EPBatchFacility.xml");
         // The singleton has already loaded this file and encrypted its password in place, as the
         // first test shows.
         Assert.Contains("<Encoding>AES</Encoding>", File.ReadAllText(settings));
         // Other tests may have left the configuration loaded from plain.xml or wrong.xml, so the
         // batch password is restored here.
         ConfigurationManager.Instance.Initialize(settings);

         Assert.Equal(string.Empty, Printed(() => manager.Initialize("batch", "127.0.0.1")));
         // Two primary keys in the login's schema, one for each tracking table.
         Assert.Equal(2, Convert.ToInt32(Query("SELECT COUNT(*) FROM information_schema.table_constraints " +
            "WHERE table_schema = 'batch' AND constraint_type = 'PRIMARY KEY'")));
         // Empty output again means that tables which already exist are no error.
         Assert.Equal(string.Empty, Printed(() => manager.Initialize("batch", "127.0.0.1")));
      }

      //--------------------------------------------------------------------------------
      [Fact]
      public void PasswordComesFromEKBCSBeforeTheSettings()
      {
         BatchTrackManager manager = BatchTrackManager.Instance;
         string path = Path.Combine(folder, "wrong.xml");
         WriteSettings(path, "batch", "wrong");
         ConfigurationManager.Instance.Initialize(path);
         File.WriteAllText("EKBCS.xml", "<EKBCS><Foundation Database=\"ep\" User=\"EPOwner\" Password=\"owner\"/>" +
            "<Cube Name=\"batch\" Password=\"batch\"/></EKBCS>");
         try
         {
            // The cube's password wins over the settings, which say "wrong".
            Assert.Equal("batch", ConfigurationManager.Instance.PasswordForKey("batch"));
            // The lowercase key still finds the foundation user written EPOwner.
            Assert.Equal("owner", ConfigurationManager.Instance.PasswordForKey("epowner"));
            // A login that is neither a cube nor in the settings gets no password.
            Assert.Throws<ArgumentException>(() => manager.Initialize("nobody", "127.0.0.1"));
         }
         finally
         {
            // Deleted in finally so no later test picks up these passwords.
            File.Delete("EKBCS.xml");
         }

         // without EKBCS the wrong password reaches the database, whose refusal is printed
         Assert.Contains("Access denied", Printed(() => manager.Initialize("batch", "127.0.0.1")));
      }
   }
}
