/*
 * Appends each line, followed by a newline, to the file named at construction.
 */
using System.IO;

namespace Common
{
    public class Log
    {
        private string fileName;

        public Log(string fileName)
        {
            this.fileName = fileName;
        }

        public void Write(string line)
        {
            File.AppendAllText(fileName, line + "\n");
        }
    }
}
