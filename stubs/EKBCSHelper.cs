// Stand-in for the EKBCS helper of the planning environment that the library runs in, which can't
// be had here: it reads the foundation connection and the cubes from EKBCS.xml in the current folder,
//    <EKBCS>
//       <Foundation Database="..." User="..." Password="..."/>
//       <Cube Name="..." Password="..."/>
//    </EKBCS>
// Without that file there are no cubes and the foundation's values are empty.
using System.IO;
using System.Xml;

namespace JDA.EnterprisePlanning.Helpers.EKBCS
{
   public class CubeInfo
   {
      public string Password { get; set; }
   }

   public class EKBCSHelper
   {
      private XmlDocument environment = new XmlDocument();

      //--------------------------------------------------------------------------------
      public EKBCSHelper(string host)
      {
         if (File.Exists("EKBCS.xml"))
         {
            environment.Load("EKBCS.xml");
         }
      }

      //--------------------------------------------------------------------------------
      public CubeInfo GetCube(string name)
      {
         foreach (XmlElement cube in environment.GetElementsByTagName("Cube"))
         {
            if (cube.GetAttribute("Name") == name)
            {
               CubeInfo ci = new CubeInfo();
               ci.Password = cube.GetAttribute("Password");
               return ci;
            }
         }
         return null;
      }

      //--------------------------------------------------------------------------------
      public void GetFoundationConnectionInformation(out string database, out string user, out string password)
      {
         database = string.Empty;
         user = string.Empty;
         password = string.Empty;
         foreach (XmlElement foundation in environment.GetElementsByTagName("Foundation"))
         {
            database = foundation.GetAttribute("Database");
            user = foundation.GetAttribute("User");
            password = foundation.GetAttribute("Password");
         }
      }
   }
}
