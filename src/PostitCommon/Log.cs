using System;
using System.IO;

namespace PostitCommon
{
    public class Log
    {
        public static string LogFile;

        /// <summary>
        /// Writes the line to the console and appends it to LogFile.
        /// </summary>
        public static void WriteShort(string line)
        {
            Console.WriteLine(line);
            File.AppendAllText(LogFile, line + Environment.NewLine);
        }
    }
}
