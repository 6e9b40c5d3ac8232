/*
 * Creates the batch_proctrack and batch_tasktrack Oracle tables, each with its unique index and
 * primary key, when they are missing, using a login whose password comes from a configuration
 * singleton. That singleton loads an XML file from the working directory, retrying the read, and
 * then rewrites any plaintext passwords as AES text when it can open the file exclusively. A
 * password is looked up first through the EKBCSHelper, as a cube or the foundation login, and then
 * from the file's Credentials entries, decrypting those marked AES. BatchTrackManager's
 * constructor loads the configuration, so the file is read before Initialize asks for a password.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

using JDA.EnterprisePlanning.Helpers.EKBCS;

namespace FenlaTo
{
   public class BatchTrackManager
   {
      /// <summary>
      /// One row per workflow_name, the primary key, with current_task_name the only nullable
      /// column.
      /// </summary>
      private string createProcTrackTableQuery = "CREATE TABLE batch_proctrack \n" +
         "  (   \n" +
         "     proc_id           NUMBER NOT NULL,   \n" +
         "     host_name         VARCHAR2(255) NOT NULL,   \n" +
         "     user_name         VARCHAR2(255) NOT NULL,   \n" +
         "     workflow_name     VARCHAR2(30) NOT NULL,   \n" +
         "     current_task_name VARCHAR2(30)   \n" +
         "  )";
      /// <summary>
      /// The index is built first and the later ALTER adds a primary key with the same name over
      /// the same column, so Oracle can use this index for it.
      /// </summary>
      private string createProcTrackPKQuery = "CREATE UNIQUE INDEX batch_proctrack_pk \n" +
         "  ON batch_proctrack (workflow_name) \n";
      private string createProcTrackConstraintQuery = "ALTER TABLE batch_proctrack \n" +
         "  ADD CONSTRAINT batch_proctrack_pk PRIMARY KEY (workflow_name) \n";

      /// <summary>
      /// One row per task within a workflow; status is NOT_STARTED unless set, and both times stay
      /// null until written.
      /// </summary>
      private string createTaskTrackTableQuery = "CREATE TABLE batch_tasktrack \n" +
         "  ( \n" +
         "     task_id       NUMBER NOT NULL, \n" +
         "     task_name     VARCHAR2(30) NOT NULL, \n" +
         "     workflow_name VARCHAR2(30) NOT NULL, \n" +
         "     status        VARCHAR2(30) DEFAULT 'NOT_STARTED' NOT NULL, \n" +
         "     start_time    DATE, \n" +
         "     end_time      DATE \n" +
         "  )";
      /// <summary>
      /// The composite key lets one task name appear in many workflows but only once in each.
      /// </summary>
      private string createTaskTrackPKQuery = "CREATE UNIQUE INDEX batch_tasktrack_pk \n" +
         "  ON batch_tasktrack (task_name, workflow_name) \n";
      private string createTaskTrackConstraintQuery = "ALTER TABLE batch_tasktrack \n" +
         "  ADD CONSTRAINT batch_tasktrack_pk PRIMARY KEY (task_name, workflow_name) \n";

      private string configurationPath = string.Empty;

      #region Singleton
      //--------------------------------------------------------------------------------
      private static BatchTrackManager instance = null;
      private BatchTrackManager()
      {
         // The path is relative to the current directory, not to the executable, so the process
         // must start in the folder holding the file.
         configurationPath = Path.Combine(Environment.CurrentDirectory, "EPBatchFacility.xml");
         ConfigurationManager.Instance.Initialize(configurationPath);
      }
      public static BatchTrackManager Instance 
      {
         get 
         {
            if (instance == null) 
            {
               instance = new BatchTrackManager();
            }
            return instance;
         }
      }
      #endregion

      //--------------------------------------------------------------------------------
      public void Initialize(string login, string dataSource)
      {
         // An empty result means neither the EKBCSHelper nor the file knew this login; any
         // exception from the lookup reaches the caller, since this call sits outside the try.
         string password = ConfigurationManager.Instance.PasswordForKey(login);
         // Fails before any connection is attempted.
         if (password == string.Empty)
         {
            throw new ArgumentException("Could not find password in configuration file for " + login);
         }

         // open connection
         string connectString = string.Format("Data Source={0};User ID={1};Password={2}", dataSource, login, password);
         OracleConnection dbConnection = new OracleConnection(connectString);
         try
         {
            dbConnection.Open();

            // Both creations share one try, so if the proc table step throws, the task table step
            // is not attempted.
            createProcTrack(dbConnection);

            createTaskTrack(dbConnection);
         }
         catch (Exception x)
         {
            // Errors are only printed, so callers get no exception when setup fails.
            Console.WriteLine(x.Message);
         }
         finally
         {
            // Runs whether or not Open succeeded.
            dbConnection.Close();
         }
      }

      //--------------------------------------------------------------------------------
      private void createProcTrack(OracleConnection dbConnection)
      {
         OracleCommand cmd = dbConnection.CreateCommand();
         // user_tables keeps unquoted names in upper case, so the literal must be upper case to
         // match the unquoted CREATE TABLE.
         cmd.CommandText = "SELECT COUNT(*) FROM user_tables WHERE table_name = 'BATCH_PROCTRACK'";
         object o = cmd.ExecuteScalar();
         int procTrackExistsCount = 0;
         if (o != null)
         {
            procTrackExistsCount = Convert.ToInt32(o);
         }
         // Only the table is checked: if it exists but its index or key is missing, none of the
         // three statements runs.
         if (procTrackExistsCount == 0)
         {
            // Table, then index, then constraint; the constraint relies on the index already being
            // there.
            cmd.CommandText = createProcTrackTableQuery;
            cmd.ExecuteNonQuery();
            cmd.CommandText = createProcTrackPKQuery;
            cmd.ExecuteNonQuery();
            cmd.CommandText = createProcTrackConstraintQuery;
            cmd.ExecuteNonQuery();
         }
      }

      //--------------------------------------------------------------------------------
      private void createTaskTrack(OracleConnection dbConnection)
      {
         OracleCommand cmd = dbConnection.CreateCommand();
         // Same check and three-step creation as createProcTrack, for the task table.
         cmd.CommandText = "SELECT COUNT(*) FROM user_tables WHERE table_name = 'BATCH_TASKTRACK'";
         object o = cmd.ExecuteScalar();
         int taskTrackExistsCount = 0;
         if (o != null)
         {
            taskTrackExistsCount = Convert.ToInt32(o);
         }
         if (taskTrackExistsCount == 0)
         {
            cmd.CommandText = createTaskTrackTableQuery;
            cmd.ExecuteNonQuery();
            cmd.CommandText = createTaskTrackPKQuery;
            cmd.ExecuteNonQuery();
            cmd.CommandText = createTaskTrackConstraintQuery;
            cmd.ExecuteNonQuery();
         }
      }
   }

   /// <summary>
   /// Holds the loaded XML configuration as shared state: Initialize fills Configuration,
   /// PasswordForKey reads it, and EncryptPasswords writes it back to ConfigurationPath.
   /// </summary>
   public class ConfigurationManager
   {
      private string ConfigurationPath { get; set; }

      /// <summary>
      /// Key and Salt feed PasswordDeriveBytes in both Encrypt and Decrypt; changing either makes
      /// every stored AES password undecryptable.
      /// </summary>
      private string Key = "<encryption-key-placeholder>";
      private byte[] Salt = new byte[13] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08,
											 0x09, 0x0A, 0x0B, 0x0C, 0x0D};

      /// <summary>
      /// Starts empty, so a lookup before a successful load finds no EPBatchFacility element and
      /// PasswordForKey falls through to empty.
      /// </summary>
      private XmlDocument Configuration = new XmlDocument();

      #region Singleton

      //--------------------------------------------------------------------------------
      private static ConfigurationManager instance = null;
      private ConfigurationManager()
      {
         ConfigurationPath = string.Empty;
      }
      public static ConfigurationManager Instance
      {
         get
         {
            if (instance == null)
            {
               instance = new ConfigurationManager();
            }
            return instance;
         }
      }
      #endregion

      //--------------------------------------------------------------------------------
      public void Initialize(string configurationPath)
      {
         // The path is stored before the existence check; a missing file leaves Configuration as
         // it was.
         ConfigurationPath = configurationPath;
         if (!File.Exists(configurationPath))
         {
            Console.WriteLine("Configuration file does not exist: " + configurationPath);
            return;
         }
         // Up to 10 attempts with 9 pauses of 500 ms between them, so a file that never reads
         // gives up after about 4.5 seconds of waiting.
         int Tries = 10;
         while (Tries > 0)
         {
            XmlReader reader = null;
            XmlWriter writer = null;
            FileStream fs = null;
            try
            {
               // open file 
               fs = new FileStream(ConfigurationPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

               // create XML reader
               reader = XmlReader.Create(fs);

               // read into instance
               Configuration = new XmlDocument();
               // The document is replaced before Load, so a failed attempt does not keep the
               // earlier contents.
               Configuration.Load(reader);

               // write formatted configuration
               StringBuilder sb = new StringBuilder();
               XmlWriterSettings settings = new XmlWriterSettings();
               settings.Indent = true;
               settings.IndentChars = "   ";
               settings.NewLineChars = "\r\n";
               settings.NewLineHandling = NewLineHandling.Replace;
               writer = XmlWriter.Create(sb, settings);
               Configuration.Save(writer);

               // close resources
               reader.Close();
               writer.Close();
               fs.Close();

               // encrypt passwords for those not yet encrypted
               // this resets LastWriteTime
               EncryptPasswords();

               // note successful update
               Tries = 0;
            }
            catch (Exception x)
            {
               // Each failure, including one thrown by EncryptPasswords outside its own try, uses
               // up an attempt.
               Tries--;
               if (Tries == 0)
               {
                  // only report at final iteration
                  Console.WriteLine("Error reading configuration file: " + x.Message);
               }
               else
               {
                  // try again
                  // wait a half second to allow other users to finish modifying file
                  Thread.Sleep(500);
               }
               if (reader != null)
               {
                  reader.Close();
               }
               if (writer != null)
               {
                  writer.Close();
               }
               if (fs != null)
               {
                  fs.Close();
               }
            }
         }
      }

      //--------------------------------------------------------------------------------
      private bool IsFileLocked(FileInfo file)
      {
         // Only IOException counts as locked; other exceptions such as UnauthorizedAccessException
         // propagate to the caller.
         bool locked = false;
         FileStream stream = null;
         
         try
         {
            stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
         }
         catch (IOException)
         {
            locked = true;
         }
         finally
         {
            if (stream != null)
            {
               stream.Close();
            }
         }

         return locked;
      }

      //--------------------------------------------------------------------------------
      public string PasswordForKey(string key)
      {
         // try to get password from EKBCS, failing that get it from configuration file
         string password = GetPasswordFromEKBCS(key);
         // The file is consulted only when the EKBCSHelper gave nothing; the null-conditional
         // covers a document without EPBatchFacility.
         if (password == string.Empty && Configuration["EPBatchFacility"]?["Credentials"] != null)
         {
            XmlElement credentials = Configuration["EPBatchFacility"]["Credentials"];
            // Every child of Credentials must be an element with ID, Password and Encoding
            // children; the loop does not stop at a match, so with duplicate IDs the last one
            // wins.
            foreach (XmlElement child in credentials.ChildNodes)
            {
               if (child["ID"].InnerText == key)
               {
                  password = child["Password"].InnerText;
                  // Any Encoding other than AES returns the stored text unchanged.
                  if (child["Encoding"].InnerText == "AES")
                  {
                     password = Decrypt(password);
                  }
               }
            }
         }
         return password;
      }

      //--------------------------------------------------------------------------------
      private static string GetPasswordFromEKBCS(string key)
      {
         string password = string.Empty;

         // get password from EKM_ db or FDN
         EKBCSHelper BCSTools = new EKBCSHelper("localhost");
         if (BCSTools != null)
         {
            // first attempt to find cube with given key
            CubeInfo ci = BCSTools.GetCube(key);
            if (ci != null)
            {
               password = ci.Password;
            }
            else
            {
               // login may be the main schema for the EP environment
               string foundationDatabase, foundationUser, foundationPassword;
               BCSTools.GetFoundationConnectionInformation(out foundationDatabase, out foundationUser, out foundationPassword);
               // Case-insensitive, so key ep_user matches foundation user EP_USER.
               if (foundationUser.ToLower() == key.ToLower())
               {
                  password = foundationPassword;
               }
            }
         }

         return password;
      }

      //--------------------------------------------------------------------------------
      private string Decrypt(string value)
      {
         string passwordString = value;

         MemoryStream ms = new MemoryStream();
         CryptoStream cs = null;
         try
         {
            byte[] BytesToDecrypt = Convert.FromBase64String(value);
            // Key and IV come from one derived byte stream: the key is the first 32 bytes and the
            // IV the next 16, so this order must stay the same as in Encrypt.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Key, Salt);
            
            Aes aes = Aes.Create();

            aes.Key = pdb.GetBytes(32);
            aes.IV = pdb.GetBytes(16);

            cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(BytesToDecrypt, 0, BytesToDecrypt.Length);
            // Closing flushes the final block and strips the padding before ms.ToArray reads the
            // result.
            cs.Close();

            byte[] decryptedBytes = ms.ToArray();

            // Encrypt turns the text into UTF-16 bytes, so the same encoding must be used here to
            // get the original text back.
            passwordString = Encoding.Unicode.GetString(decryptedBytes);
         }
         catch (Exception x)
         {
            // On any failure the input is returned as is, so an undecodable value is used as the
            // password text itself.
            Console.WriteLine("Error decrypting password: " + x.Message);
         }
         finally
         {
            if (cs != null)
            {
               cs.Close();
            }
            if (ms != null)
            {
               ms.Close();
            }
         }

         return passwordString;
      }

      //--------------------------------------------------------------------------------
      private string Encrypt(string value)
      {
         string encryptString = value;

         MemoryStream ms = new MemoryStream();
         CryptoStream cs = null;
         try
         {
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Key, Salt);

            Aes aes = Aes.Create();

            aes.Key = pdb.GetBytes(32);
            aes.IV = pdb.GetBytes(16);

            cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);
            // UTF-16 doubles the length: abc gives 6 bytes, padded by the default PKCS7 mode to
            // one 16-byte block, which Base64 turns into 24 characters.
            byte[] BytesToEncrypt = Encoding.Unicode.GetBytes(value);
            cs.Write(BytesToEncrypt, 0, BytesToEncrypt.Length);
            cs.Close();

            byte[] encryptedBytes = ms.ToArray();
            encryptString = Convert.ToBase64String(encryptedBytes);
         }
         catch (Exception x)
         {
            Console.WriteLine("Error encrypting password: " + x.Message);
         }
         finally
         {
            if (cs != null)
            {
               cs.Close();
            }
            if (ms != null)
            {
               ms.Close();
            }
         }

         return encryptString;
      }

      //--------------------------------------------------------------------------------
      private void EncryptPasswords()
      {
         // test whether file can be written, otherwise skip encryption
         if (!IsFileLocked(new FileInfo(ConfigurationPath)))
         {
            try
            {
               XmlElement credentials = Configuration["EPBatchFacility"]["Credentials"];
               bool changed = false;
               foreach (XmlElement child in credentials.ChildNodes)
               {
                  if (child["Encoding"].InnerText != "AES")
                  {
                     string plainText = child["Password"].InnerText;
                     child["Password"].InnerText = Encrypt(plainText);
                     child["Encoding"].InnerText = "AES";
                     changed = true;
                  }
               }

               // save Configuration document if changed
               if (changed)
               {
                  // After this save, later loads see every entry marked AES and leave them
                  // unchanged.
                  Configuration.Save(ConfigurationPath);
               }
            }
            catch
            {}
         }
      }
   }
}
