/*
 * Hands the command line's login and data source to the singleton batch track manager; with fewer
 * than two arguments it prints usage instead.
 */
using System;

namespace FenlaTo
{
   public class Program
   {
      //--------------------------------------------------------------------------------
      public static void Main(string[] args)
      {
         if (args.Length < 2)
         {
            Console.WriteLine("Usage: Example LOGIN DATASOURCE");
            return;
         }
         BatchTrackManager.Instance.Initialize(args[0], args[1]);
      }
   }
}
