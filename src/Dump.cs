/*
 * Writes a reply body to disk for later inspection, logging the purpose and path first.
 */
using PostitCommon;
using System.IO;

namespace AttendanceTest
{
    public class Dump
    {
        public static void File(string contents, string FileName, string purpose)
        {
            Log.WriteShort(purpose + " " + FileName);

            //write the stuff to a file proper
            FileInfo fi = new FileInfo(FileName);
            // Creates the parent folder if it is missing; StreamWriter then overwrites any
            // existing file of that name.
            if (!Directory.Exists(fi.Directory.FullName)) { Directory.CreateDirectory(fi.Directory.FullName); }
            using (StreamWriter outputFile = new StreamWriter(FileName))
            {
                outputFile.Write(contents);
                outputFile.Flush();
                outputFile.Close();
            }
        }
    }
}
